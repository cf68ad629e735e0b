using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>The rules of taking over a detached consist: who may control it, the statuses a request
	/// moves through, and why the server or the game hosting it refuses one.</summary>
	public static class TakeoverRules
	{
		/// <summary>The most reasons an answer carries.</summary>
		public const int MaximumReasons = 16;
		public const int MaximumTextLength = 300;

		public static string Clip(string text)
		{
			if (text == null) return string.Empty;
			return text.Length > MaximumTextLength ? text.Substring(0, MaximumTextLength) : text;
		}

		/// <summary>At most <see cref="MaximumReasons"/> reasons, each clipped.</summary>
		public static List<string> Bounded(IEnumerable<string> reasons)
		{
			return (reasons ?? Enumerable.Empty<string>()).Where(r => r != null).Take(MaximumReasons).Select(Clip).ToList();
		}

		public static string Join(IEnumerable<string> reasons)
		{
			return string.Join(" ", reasons ?? Enumerable.Empty<string>());
		}

		/// <summary>A mode that names a controller: AI, TFO or AI-TFO.</summary>
		public static bool IsController(TakeoverMode mode)
		{
			return mode == TakeoverMode.Ai || mode == TakeoverMode.Tfo || mode == TakeoverMode.AiTfo;
		}

		public static string Controller(TakeoverMode mode)
		{
			switch (mode)
			{
				case TakeoverMode.Ai: return "AI";
				case TakeoverMode.Tfo: return "TFO";
				case TakeoverMode.AiTfo: return "AI-TFO";
				default: return string.Empty;
			}
		}

		public static string ModeWords(TakeoverMode mode)
		{
			return IsController(mode) ? Controller(mode) : "no controller";
		}

		/// <summary>TFO and AI-TFO run a route of their own.</summary>
		public static bool HasRoute(TakeoverMode mode)
		{
			return mode == TakeoverMode.Tfo || mode == TakeoverMode.AiTfo;
		}

		public static DetachedConsistStatus RequestedStatus(TakeoverMode mode)
		{
			return mode == TakeoverMode.Tfo ? DetachedConsistStatus.TfoTakeoverRequested : DetachedConsistStatus.AiTakeoverRequested;
		}

		public static DetachedConsistStatus ControlledStatus(TakeoverMode mode)
		{
			return mode == TakeoverMode.Tfo ? DetachedConsistStatus.TfoControlled : DetachedConsistStatus.AiControlled;
		}

		public static bool IsRequestOpen(DetachedConsistStatus status)
		{
			return status == DetachedConsistStatus.AiTakeoverRequested || status == DetachedConsistStatus.TfoTakeoverRequested;
		}

		/// <summary>Approved or controlled: a controller has the consist in hand.</summary>
		public static bool IsTakenOver(DetachedConsistStatus status)
		{
			return status == DetachedConsistStatus.TakeoverPending || status == DetachedConsistStatus.AiControlled
				|| status == DetachedConsistStatus.TfoControlled;
		}

		/// <summary>One takeover at a time: refused while one is asked for or in hand.</summary>
		public static string ExclusivityRefusal(DetachedConsistStatus status, string by, TakeoverMode mode)
		{
			if (IsRequestOpen(status)) return "A takeover by " + ModeWords(mode) + " is already asked for by " + by + ": cancel it first.";
			if (IsTakenOver(status)) return "It is already under " + Controller(mode) + " control, given by " + by + ": cancel it first.";
			return null;
		}

		public static string CancelRefusal(DetachedConsistStatus status)
		{
			return status == DetachedConsistStatus.None || status == DetachedConsistStatus.Unassigned
				? "There is no takeover to cancel: it stands Detached — Unassigned." : null;
		}

		/// <summary>Why the AI driving a taken-over consist has lost control of it, or null.</summary>
		public static string LostControl(AiStatusData status)
		{
			if (status == null) return null;
			string detail = string.IsNullOrEmpty(status.Detail) ? string.Empty : ": " + status.Detail;
			if (status.Status == AiStatus.UnableToProceed) return "The AI is unable to proceed" + detail;
			if (status.Status == AiStatus.EmergencySafeState) return "The AI went to its emergency-safe state" + detail;
			return null;
		}

		public static string NotTakenUp(int hostId)
		{
			return "The game hosting it (client " + hostId.ToString(CultureInfo.InvariantCulture) + ") did not take it up in time.";
		}

		public static string NoAnswer(int hostId)
		{
			return "The game hosting it (client " + hostId.ToString(CultureInfo.InvariantCulture) + ") did not answer in time.";
		}

		/// <summary>What the server refuses on its own knowledge.</summary>
		public static List<string> ServerRefusals(TakeoverFacts f)
		{
			List<string> reasons = new List<string>();
			if (!IsController(f.Mode)) reasons.Add("Say who is to take it over: AI, TFO or AI-TFO.");
			if (f.SeparationHold != SeparationHoldState.None) reasons.Add("Its brake pipe is separated: recover or recouple it first.");
			return reasons;
		}

		/// <summary>What the server refuses on what it knows of the consist and the game hosting it.</summary>
		public static List<string> ServerRefusals(TakeoverServerFacts f)
		{
			List<string> reasons = new List<string>();
			if (!IsController(f.Mode)) reasons.Add("Say who is to take it over: AI, TFO or AI-TFO.");
			if (f.SeparationOpen || (f.Latest != null && f.Latest.SeparationHold != SeparationHoldState.None)) reasons.Add("Its brake pipe is separated: recover or recouple it first.");
			if (f.Latest == null) reasons.Add("Nothing has been heard of where it stands yet.");
			if (f.Securing) reasons.Add("It is still being brought to a stand: ask again once it stands secured.");
			if (f.NobodyCanLoad) reasons.Add("No game in the session can load it.");
			else if (f.HostId < 0) reasons.Add("No game hosts it now: ask again once a game has joined.");
			else if (!f.HostCanLoad) reasons.Add("The game hosting it (client " + f.HostId.ToString(CultureInfo.InvariantCulture) + ") cannot load it.");
			if (!string.IsNullOrEmpty(f.JourneyRefusal)) reasons.Add(f.JourneyRefusal);
			return reasons;
		}

		/// <summary>What the game hosting the consist refuses on what it measures of it.</summary>
		public static List<string> GameRefusals(TakeoverFacts f)
		{
			if (!f.Hosted) return new List<string> { "This game does not host it." };
			List<string> reasons = ServerRefusals(f);
			if (f.Cars <= 0 || !f.Positioned) reasons.Add("It is not on the railway in this game.");
			if (!f.DriverCarValid) reasons.Add("It has no car to drive it from.");
			if (f.PowerNotches <= 0 || f.MotorCars <= 0) reasons.Add("It has no power of its own to move with.");
			if (f.BrakeNotches <= 0 && !f.AirBrakeHandle) reasons.Add("It has no brake to drive it with.");
			if (f.BrakesUnrestorable) reasons.Add("Its braking cannot be restored: none of its cars can recharge the brake pipe.");
			if (!(Math.Abs(f.Speed) <= SignalViolationReset.StoppedSpeed)) reasons.Add("It is not standing still.");
			if (!f.RailDrivable) reasons.Add("It stands on no track a train can be driven on.");
			if (HasRoute(f.Mode) && f.FrontRail != f.JourneyRail)
				reasons.Add("It stands on Track " + f.FrontRail.ToString(CultureInfo.InvariantCulture) + ", not on Track " + f.JourneyRail.ToString(CultureInfo.InvariantCulture) + " where its route starts.");
			return reasons;
		}
	}
}
