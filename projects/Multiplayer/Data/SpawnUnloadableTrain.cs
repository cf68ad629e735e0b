namespace Multiplayer.Data
{
	/// <summary>A train the answering side could not account for, with the reason</summary>
	public class SpawnUnloadableTrain
	{
		public int TrainId;

		public string Reason;
		public SpawnUnloadableTrain()
		{
		}
	}
}
