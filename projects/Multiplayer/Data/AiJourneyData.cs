/*
 * Describes an AI train journey: its name, rail, direction, steps, end, protections and actions.
 * Copy returns a clone whose three lists are new lists, each element copied through its own Copy
 * method.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	public class AiJourneyData
	{
		public string TfoId = String.Empty;
		public string Name = String.Empty;
		public int RailIndex;
		public bool RunsDown;
		public List<AiJourneyStepData> Steps = new List<AiJourneyStepData>();
		public AiJourneyEnd End;
		public List<AiJourneyProtectionData> Protections = new List<AiJourneyProtectionData>();
		public List<AiJourneyActionData> Actions = new List<AiJourneyActionData>();

		public AiJourneyData Copy()
		{
			// MemberwiseClone leaves the clone sharing the original's lists, so each list is
			// replaced below; afterwards, adding to or removing from the copy's lists does not
			// touch the original.
			AiJourneyData copy = this.MemberwiseClone() as AiJourneyData;
			if (copy == null)
			{
				return null;
			}
			// A new list is made even when the source list is null, so a copy never has null
			// Steps, Protections or Actions, while null elements stay null in the same place.
			copy.Steps = new List<AiJourneyStepData>(Steps == null ? 0 : Steps.Count);
			if (Steps != null)
			{
				foreach (AiJourneyStepData step in Steps)
				{
					copy.Steps.Add(step?.Copy());
				}
			}
			copy.Protections = new List<AiJourneyProtectionData>(Protections == null ? 0 : Protections.Count);
			if (Protections != null)
			{
				foreach (AiJourneyProtectionData item in Protections)
				{
					copy.Protections.Add(item?.Copy());
				}
			}
			copy.Actions = new List<AiJourneyActionData>(Actions == null ? 0 : Actions.Count);
			if (Actions != null)
			{
				foreach (AiJourneyActionData action in Actions)
				{
					copy.Actions.Add(action?.Copy());
				}
			}
			return copy;
		}
	}
}
