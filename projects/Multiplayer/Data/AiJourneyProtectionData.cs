/*
 * Describes a journey protection: an id, a label, trigger and release positions that stay NaN
 * until set, and its signals. Copy builds a new signal list, empty when the source is null, and
 * fills it through each signal's Copy.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	public class AiJourneyProtectionData
	{
		public int Id;
		public string Label = String.Empty;
		public double TriggerPosition = double.NaN;
		public double ReleasePosition = double.NaN;
		public List<ProtectionSignalData> Signals = new List<ProtectionSignalData>();

		public AiJourneyProtectionData Copy()
		{
			AiJourneyProtectionData copy = this.MemberwiseClone() as AiJourneyProtectionData;
			if (copy == null)
			{
				return null;
			}
			copy.Signals = new List<ProtectionSignalData>(Signals == null ? 0 : Signals.Count);
			if (Signals != null)
			{
				foreach (ProtectionSignalData item in Signals)
				{
					copy.Signals.Add(item?.Copy());
				}
			}
			return copy;
		}
	}
}
