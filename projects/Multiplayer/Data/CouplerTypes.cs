namespace Multiplayer.Data
{
	/// <summary>Whether two coupler heads lock together, directly or through an adapter.</summary>
	public enum MechanicalCompatibility : byte
	{
		Unknown,
		Compatible,
		ViaAdapter,
		AdapterRequired,
		Incompatible
	}

	/// <summary>Whether air passes the joint: a continuous brake pipe, none on either side, or none that meets.</summary>
	public enum PneumaticCompatibility : byte
	{
		Unknown,
		Continuous,
		NoAirPath,
		Incompatible
	}

	public enum ElectricalCompatibility : byte
	{
		Unknown,
		Compatible,
		NoTrainline,
		Incompatible
	}

	/// <summary>What one consist end makes of the end it meets.</summary>
	public enum EndCompatibility : byte
	{
		Unknown,
		Compatible,
		AdapterRequired,
		Incompatible
	}

	public enum EndConnectionStatus : byte
	{
		Unknown,
		Ready,
		Blocked,
		Connected
	}

	/// <summary>An end valve; every valve starts closed.</summary>
	public enum EndValveState : byte
	{
		Closed,
		Open
	}

	/// <summary>A dispatcher's hold on an end valve.</summary>
	public enum EndValveOverride : byte
	{
		None,
		ForceOpen,
		ForceClosed,
		Dispatcher
	}

	public enum TugTestPhase : byte
	{
		None,
		Pulling,
		Passed,
		Failed
	}

	/// <summary>What made a tug test: the player's tug test, the player's own pull, or a Recouple Train.</summary>
	public enum TugTestSource : byte
	{
		Player,
		Phone,
		Recouple
	}
}
