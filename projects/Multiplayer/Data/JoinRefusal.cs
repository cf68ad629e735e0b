namespace Multiplayer.Data
{
	/// <summary>Why the server refused a join, sent to the client as one byte. <see cref="JoinRefusalText"/> puts each in words.</summary>
	public enum JoinRefusal : byte
	{
		None = 0,
		LoginRequired,
		TicketInvalid,
		AccountNotAllowed,
		Restricted,
		ServiceUnavailable,
		ServerMisconfigured,
		AlreadyConnected,
		Busy,
		NotAllowedHere,
		NameReserved,
		NameNotAllowed,
		NameTaken,
		NameFallbackForm,
		NameSynthetic,
		TrainFolderNotAllowed,
		/// <summary>The connection already joined as something else.</summary>
		NotVerified,
		/// <summary>No usable answer came back at all.</summary>
		Incompatible
	}
}
