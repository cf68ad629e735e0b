/*
 * Describes one journey step: its position (NaN until set), rail, kind, speed limit, dwell, doors
 * and flags. Copy is a shallow MemberwiseClone that shares any reference-typed fields.
 */
using System;

namespace Multiplayer.Data
{
	public class AiJourneyStepData
	{
		public int Id;
		public double Position = double.NaN;
		public int RailIndex;
		public AiJourneyStepKind Kind;
		public string Label = String.Empty;
		public string ConnectionId = String.Empty;
		public double MaxSpeedKph;
		public double DwellSeconds;
		public AiJourneyDoors Doors;
		public bool WaitForDispatcher;
		public bool Horn;

		public AiJourneyStepData Copy()
		{
			return this.MemberwiseClone() as AiJourneyStepData;
		}
	}
}
