using System;

namespace Multiplayer.Data
{
	/// <summary>What a remote train's two door sides have been reported doing, and what should happen to the copy's doors to match</summary>
	public sealed class RemoteDoors
	{
		/// <summary>
		/// Each side keeps its own streak and command, so a reversal on one side never holds back
		/// the other.
		/// </summary>
		private struct Side
		{
			/// <summary>Whether any report has said which way the side is going</summary>
			internal bool Reported;

			/// <summary>Whether the side is reported opening or open</summary>
			internal bool WantsOpen;

			/// <summary>How many reports in a row have agreed on the way the side is going</summary>
			internal int Agreeing;

			/// <summary>Whether the doors have been commanded for this side</summary>
			internal bool Commanded;

			/// <summary>The way the doors were commanded, while <see cref="Commanded"/></summary>
			internal bool CommandedOpen;

			/// <summary>When that was</summary>
			internal double CommandedAt;
		}

		/// <summary>How long after a command a contrary report is only acted on once it has been confirmed</summary>
		public const double ReversalGuardSeconds = 0.5;
		/// <summary>
		/// A contrary report inside the guard window goes through only once this many reports in a
		/// row agree on it.
		/// </summary>
		public const int ConfirmingReports = 2;
		/// <summary>
		/// A sender's clock further than this from the receive time is not used, and the receive
		/// time stands in for it.
		/// </summary>
		private const double ClockSanitySeconds = 30.0;
		private Side left;
		private Side right;
		private bool shown;
		/// <summary>
		/// Starts below every time, so the first report is always taken.
		/// </summary>
		private double latest = double.NegativeInfinity;

		/// <summary>Whether a report carried a usable time of its own</summary>
		private static bool IsStamped(double t)
		{
			// Zero, negative, NaN and infinite times all count as no stamp.
			return !double.IsNaN(t) && !double.IsInfinity(t) && t > 0;
		}

		/// <summary>Whether a door phase means the doors are opening or open</summary>
		public static bool WantsOpen(DoorPhase phase)
		{
			return phase == DoorPhase.Opening || phase == DoorPhase.Open;
		}

		/// <summary>Whether any report has been taken yet</summary>
		public bool HasReport
		{
			// Take notes both sides together, so the left side having a report means the right
			// side has one too.
			get { return left.Reported; }
		}

		/// <summary>Whether the doors have been shown as first reported</summary>
		public bool Shown
		{
			get { return shown; }
		}

		/// <summary>Start again, with the doors already shown and reports older than the given time ignored</summary>
		public void Seed(double latestReportAt)
		{
			left = default(Side);
			right = default(Side);
			shown = true;
			// Given no usable time, the next report is taken whatever its time.
			latest = IsStamped(latestReportAt) ? latestReportAt : double.NegativeInfinity;
		}

		/// <summary>Take in one sending of the doors, where the two sides were according to it</summary>
		/// <param name="sampledAt">When the sender read them, on its clock; <see cref="double.NaN"/> where it sent no clock</param>
		/// <param name="receivedAt">When this machine received it</param>
		public bool Take(DoorPhase leftPhase, DoorPhase rightPhase, double sampledAt, double receivedAt)
		{
			// Sampled at 100.0 and received at 100.2 uses 100.0; sampled at 100.0 and received at
			// 140.0 uses 140.0.
			double at = IsStamped(sampledAt) && Math.Abs(receivedAt - sampledAt) < ClockSanitySeconds ? sampledAt : receivedAt;
			// A report no newer than the last one taken is dropped, and so is a NaN receive time
			// with no stamp.
			if (double.IsNaN(at) || at <= latest) { return false; }
			latest = at;
			Note(ref left, WantsOpen(leftPhase));
			Note(ref right, WantsOpen(rightPhase));
			return true;
		}

		/// <summary>What to do about the copy's doors, where its reports and its own current doors differ</summary>
		public void Decide(double now, bool leftOpen, bool rightOpen, out RemoteDoorAction leftAction, out RemoteDoorAction rightAction)
		{
			leftAction = RemoteDoorAction.None;
			rightAction = RemoteDoorAction.None;
			if (!left.Reported) { return; }
			// The first decision sets both sides outright, without looking at the copy's doors or
			// the guard. Seed marks the doors shown so this is skipped.
			if (!shown)
			{
				shown = true;
				leftAction = left.WantsOpen ? RemoteDoorAction.ShowOpen : RemoteDoorAction.ShowClosed;
				rightAction = right.WantsOpen ? RemoteDoorAction.ShowOpen : RemoteDoorAction.ShowClosed;
				return;
			}
			leftAction = Decide(ref left, now, leftOpen);
			rightAction = Decide(ref right, now, rightOpen);
		}

		private static RemoteDoorAction Decide(ref Side side, double now, bool isOpen)
		{
			// While the doors already match, nothing is recorded, and the last command stays as it
			// was.
			if (side.WantsOpen == isOpen) { return RemoteDoorAction.None; }
			// Command at 10.0 and one reversing report at 10.3: wait. A second agreeing report, or
			// reaching 10.5, lets it through.
			if (side.Commanded && now - side.CommandedAt < ReversalGuardSeconds && side.Agreeing < ConfirmingReports)
			{
				return RemoteDoorAction.None;
			}
			side.Commanded = true;
			side.CommandedOpen = side.WantsOpen;
			side.CommandedAt = now;
			// A further reversal inside the new window needs fresh confirmation.
			side.Agreeing = 0;
			return side.WantsOpen ? RemoteDoorAction.Open : RemoteDoorAction.Close;
		}

		private static void Note(ref Side side, bool open)
		{
			// A change of way restarts the streak at 1.
			side.Agreeing = side.Reported && side.WantsOpen == open ? side.Agreeing + 1 : 1;
			side.Reported = true;
			side.WantsOpen = open;
		}
	}
}
