namespace Multiplayer.Data
{
	/// <summary>What pressing and releasing a horn on a remote train means on this machine's copy</summary>
	public sealed class RemoteHornKeying
	{
		/// <summary>The slot sounding now, or -1 where none is</summary>
		public int Slot { get; private set; } = -1;

		/// <summary>The slot that was sounding before the last report or release</summary>
		public int Previous { get; private set; } = -1;

		/// <summary>How long without a report before a sounding horn is released</summary>
		public const double ReportGapSeconds = 0.6;
		public const double SoundingReportSeconds = 0.25;
		/// <summary>How long since the last report of the horn</summary>
		private double sinceReport;

		/// <summary>Which slot a horn number names, or -1 where it names none</summary>
		public static int SlotOf(byte horn)
		{
			// Horns 1 to 3 give slots 0 to 2. Zero and anything above 3 give -1.
			return horn >= 1 && horn <= 3 ? horn - 1 : -1;
		}

		/// <summary>Whether a horn sounds on the copy: not where it is the train's own</summary>
		public static bool SoundsOnCopy(bool own)
		{
			return !own;
		}

		/// <summary>Take in a report of which slot is sounding (<c>-1</c> none)</summary>
		public RemoteHornAction Report(int slot)
		{
			// Previous is updated even when nothing changes, so after None it equals Slot.
			Previous = Slot;
			if (slot < 0)
			{
				// A report of none does not restart the gap timer.
				if (Slot < 0) { return RemoteHornAction.None; }
				Slot = -1;
				return RemoteHornAction.Release;
			}
			// Any report of a slot restarts the timer, including a repeat of the one sounding.
			sinceReport = 0;
			if (Slot == slot) { return RemoteHornAction.None; }
			Slot = slot;
			// Going from one slot straight to another is a Switch, with no Release between.
			return Previous >= 0 ? RemoteHornAction.Switch : RemoteHornAction.Press;
		}

		/// <summary>Let time pass, releasing the horn once reports have stopped coming</summary>
		public RemoteHornAction Tick(double elapsed)
		{
			if (Slot < 0) { return RemoteHornAction.None; }
			sinceReport += elapsed;
			// Released on the first tick that takes the gap past 0.6 s, not on one that reaches
			// exactly 0.6 s.
			if (sinceReport <= ReportGapSeconds) { return RemoteHornAction.None; }
			Previous = Slot;
			Slot = -1;
			return RemoteHornAction.Release;
		}
	}
}
