namespace Multiplayer.Data
{
	/// What one step of the approach sets: the power notch, the brake as a share of full service, and whether the approach has stalled.
	public sealed class RecoupleApproachHandles
	{
		public int Power;
		public double Brake;
		public bool Stalled;
	}
}
