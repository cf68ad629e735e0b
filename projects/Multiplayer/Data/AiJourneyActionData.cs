/*
 * Holds one scripted journey action; Copy clones it and replaces its command with the result of
 * the command's own Copy.
 */
namespace Multiplayer.Data
{
	public class AiJourneyActionData
	{
		public int Step;
		public AiJourneyActionWhen When;
		public AiCommandData Command;

		public AiJourneyActionData Copy()
		{
			AiJourneyActionData copy = this.MemberwiseClone() as AiJourneyActionData;
			if (copy != null)
			{
				copy.Command = Command?.Copy();
			}
			return copy;
		}
	}
}
