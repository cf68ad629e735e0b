using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>What the trains still on the rails are</summary>
	public class RosterCensusData
	{
		public int Serial;

		/// <summary>The id of every train still present</summary>
		public List<int> TrainIds = new List<int>();
	}

	/// <summary>How often the roster census is sent</summary>
	public static class RosterCensus
	{
		public const int DefaultPeriodSeconds = 5;

		public const string PeriodVariable = "OBND_MP_ROSTER_CENSUS_SECONDS";
		public const int MinimumPeriodSeconds = 1;
		public const int MaximumPeriodSeconds = 300;

		public const int MaximumTrainsOnTheWire = 10000;

		/// <summary>The period asked for, held between the minimum and the maximum</summary>
		public static long ClampPeriodMs(long requestedMs)
		{
			// 0 ms gives 1000, 600000 gives 300000, and 5000 is kept.
			return Math.Max(MinimumPeriodSeconds * 1000L, Math.Min(MaximumPeriodSeconds * 1000L, requestedMs));
		}
	}
}
