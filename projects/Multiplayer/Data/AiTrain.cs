using System;
using System.Collections.Generic;

namespace Multiplayer.Data {
	/// <summary>How long a train put into service is held at a stand, so every game draws it before it starts to move.</summary>
	public static class AiSpawnStart {
		/// <summary>How long a train put into service is held at its stand before it is released, in seconds.</summary>
		public const int DelaySeconds = 15;

		/// <summary>The speed a train put into service is told to creep forward at, in km/h.</summary>
		public const double MovingSpeed = 0.1;

		public const double FollowedSeconds = 30;

		/// <summary>The instant, in Unix milliseconds, at which a train just spawned is released.</summary>
		public static long Until(long putIntoServiceUnixMs) {
			// 1000L keeps the arithmetic in long. Example: released at 1,700,000,000,000 gives
			// 1,700,000,015,000.
			return putIntoServiceUnixMs + AiSpawnStart.DelaySeconds * 1000L;
		}

		/// <summary>Whether the hold still stands at an instant, where a release before now counts as no hold at all.</summary>
		public static bool Holds(long untilUnixMs, long nowUnixMs) {
			// An until of 0 or below means no hold at all. At exactly the release instant the hold
			// has already lifted.
			return untilUnixMs > 0 && nowUnixMs < untilUnixMs;
		}

		/// <summary>The whole seconds of hold still left at an instant, rounded up so a countdown never shows zero until it lifts.</summary>
		public static int SecondsLeft(long untilUnixMs, long nowUnixMs) {
			if (!AiSpawnStart.Holds(untilUnixMs, nowUnixMs)) {
				return 0;
			}

			// Holds has already ensured at least 1 ms is left, so this is always 1 or more.
			// Example: 14,200 ms left shows 15, and 1 ms left shows 1.
			return (int) Math.Ceiling((double) (untilUnixMs - nowUnixMs) / 1000.0);
		}

		/// <summary>What to show against a train still on hold.</summary>
		public static string Detail(int secondsLeft) {
			// Math.Max keeps a 0 or negative count from reading as "0 s more".
			return "Just put into service: standing " + Math.Max(1, secondsLeft) + " s more so every game draws it before it moves.";
		}

		/// <summary>The brake notch to hold a train at its stand with.</summary>
		public static int StandingBrake(bool airBrake, int maximumNotch, int maximumDriverNotch) {
			return airBrake ? 2 : SignalViolationReset.FullServiceNotch(maximumNotch, maximumDriverNotch);
		}

		/// <summary>Whether a train released from its stand sets off at once, braked and with no power showing.</summary>
		public static bool SetsOffAtOnce(bool startFromStand, int brakeNotch, int powerNotch) {
			// All three must hold. A train already under power, or with its brake off, does not
			// count as setting off at once.
			return startFromStand && brakeNotch > 0 && powerNotch == 0;
		}
	}

	/// <summary>When a train at a platform is allowed to have its doors opened, and why it is not.</summary>
	public static class AiDoors {
		/// <summary>How close to a standstill, in km/h either way, a train still counts as standing for this rule.</summary>
		public const double AtAStandKph = 0.1;

		/// <summary>The smallest interval past departure, in seconds, after which doors may be put back up.</summary>
		public const double MinimumReopenSeconds = 5.0;

		/// <summary>The longest interval past departure, in seconds, after which doors may be put back up.</summary>
		public const double MaximumReopenSeconds = 3600.0;

		/// <summary>What a train's doors get for an interval after its departure of zero, meaning never.</summary>
		public const double Never = 0.0;

		/// <summary>Whether a train is reading as being at a standstill, inside the stopping zone and with its brakes on.</summary>
		public static bool SafeToOpen(double speedKph, bool inStoppingZone, bool brakesApplied) {
			// The band is inclusive both ways, so a slight roll-back reading counts as standing.
			// Example: -0.05 km/h counts, while 0.11 km/h does not.
			return speedKph >= -AiDoors.AtAStandKph && speedKph <= AiDoors.AtAStandKph && inStoppingZone && brakesApplied;
		}

		/// <summary>Whether a train is reading as being at a standstill with its brakes on, for an opening an operator has authorised.</summary>
		public static bool SafeToOpenAuthorised(double speedKph, bool brakesApplied) {
			return speedKph >= -AiDoors.AtAStandKph && speedKph <= AiDoors.AtAStandKph && brakesApplied;
		}

		/// <summary>Why a train's doors may not yet be opened.</summary>
		public static AiDoorBlock BlockedBy(double speedKph, bool inStoppingZone, bool brakesApplied) {
			// The range is written negated so that a NaN speed reads as Moving, not as standing.
			if (!(speedKph >= -AiDoors.AtAStandKph && speedKph <= AiDoors.AtAStandKph)) {
				return AiDoorBlock.Moving;
			}

			// The checks run in a fixed order, and only the first failing one is reported: moving,
			// then zone, then brakes.
			if (!inStoppingZone) {
				return AiDoorBlock.OutsideStoppingZone;
			}

			return brakesApplied ? AiDoorBlock.None : AiDoorBlock.BrakesReleased;
		}

		/// <summary>Why a train's doors may not be opened, counting a refusal by the game's own interlock where nothing else stands in the way.</summary>
		public static AiDoorBlock ReportedBlock(double speedKph, bool inStoppingZone, bool brakesApplied, bool interlockRefused) {
			AiDoorBlock classified = AiDoors.BlockedBy(speedKph, inStoppingZone, brakesApplied);
			// The game's interlock is named only when every other check passes, so it never hides
			// a more specific cause.
			return classified == AiDoorBlock.None && interlockRefused ? AiDoorBlock.Interlock : classified;
		}

		/// <summary>Whether a hold of any kind is in force on a train.</summary>
		public static bool HoldInForce(AiOrdersData orders, bool awaitingAuthorisation = false) {
			// Null orders mean no hold, even when awaitingAuthorisation is true.
			if (orders == null) {
				return false;
			}

			return awaitingAuthorisation || orders.Immobilized || orders.Hold != AiHoldKind.None || orders.Authority == AiAuthority.Hold;
		}

		/// <summary>Whether a held train's doors are to be held open.</summary>
		public static bool ShouldHoldOpen(AiOrdersData orders, bool holdInForce) {
			return orders != null && orders.HoldDoorsOpen && holdInForce;
		}

		/// <summary>Whether a train's doors may be reopened once the interval its orders set past departure has run, while it stands safely.</summary>
		public static bool ShouldReopen(AiOrdersData orders, double secondsPastDeparture, bool platformDoorsShut, double speedKph, bool inStoppingZone, bool brakesApplied) {
			// Once spent, or while the platform doors are still open, nothing reopens them here.
			if (orders == null || orders.DoorReopenSpent || !platformDoorsShut) {
				return false;
			}

			// Written negated so that NaN fails. Any value under the minimum, Never (0) among
			// them, means no reopen. Only the lower bound applies here.
			if (!(orders.DoorReopenSeconds >= AiDoors.MinimumReopenSeconds)) {
				return false;
			}

			return secondsPastDeparture >= orders.DoorReopenSeconds && AiDoors.SafeToOpen(speedKph, inStoppingZone, brakesApplied);
		}

		/// <summary>Which platform sides have a doorway open, out of the two either side of a train on a track.</summary>
		public static AiPlatformSide SideOf(bool left, bool right) {
			// The sides combine as flags: both sides give Left | Right, and neither gives None.
			return (left ? AiPlatformSide.Left : AiPlatformSide.None) | (right ? AiPlatformSide.Right : AiPlatformSide.None);
		}

		/// <summary>What to say about an interval past departure a schedule could not be given, or null where it could.</summary>
		public static string RefuseReopenSeconds(double seconds) {
			// Exactly zero is accepted as never before the range check, which would otherwise
			// refuse it.
			if (seconds == AiDoors.Never) {
				return null;
			}

			// The negated lower test refuses NaN as well. Both bounds are inclusive, so 5 and 3600
			// are accepted.
			if (!(seconds >= AiDoors.MinimumReopenSeconds) || seconds > AiDoors.MaximumReopenSeconds) {
				return "Give how long the train may stand past its departure before its doors reopen, between " + AiDoors.MinimumReopenSeconds.ToString("0.#") + " and " + AiDoors.MaximumReopenSeconds.ToString("0.#") + " seconds, or zero for never.";
			}

			return null;
		}

		/// <summary>An interval past departure, in words.</summary>
		public static string InWords(double seconds) {
			return seconds == AiDoors.Never ? "never" : seconds.ToString("0.#") + " s past departure";
		}
	}

	/// <summary>What one report of a train's door state changed.</summary>
	public sealed class AiDoorChange {
		/// <summary>Whether holding the doors open has just been cleared.</summary>
		public bool HoldDoorsOpenCleared;
		/// <summary>Whether the doors have just come up again.</summary>
		public bool Reopened;
		/// <summary>Whether the doors were just closed.</summary>
		public bool Closed;
		/// <summary>Whether the doors were just armed.</summary>
		public bool Armed;

		/// <summary>The station the train is standing at.</summary>
		public int StationIndex = -1;
	}

	/// <summary>What one report of a train's work zone state changed, as handed to the simulation loop to act on.</summary>
	public sealed class AiWorkZoneChange {
		/// <summary>The instruction's state before this report was seen.</summary>
		public AiWorkZoneInstructionData Before;

		/// <summary>The instruction's state after this report.</summary>
		public AiWorkZoneInstructionData After;

		public bool Bypassed;
		public bool Released;
		public bool Asked;
	}

	/// <summary>One temporary speed limit raised against a train mid-run.</summary>
	public class AiSpeedControlData {
		/// <summary>The serial this limit was raised under.</summary>
		public int Id;

		/// <summary>The limit, in km/h.</summary>
		public double SpeedKph;

		/// <summary>Where the limit starts, in metres along the route.</summary>
		public double FromPosition;

		/// <summary>Where it comes off, in metres along the route.</summary>
		public double ToPosition;

		/// <summary>Who set this limit.</summary>
		public string SetBy = string.Empty;

		/// <summary>Whether the limit binds, so a limit can be switched off without losing it.</summary>
		public bool Enabled = true;

		/// <summary>When it was set, in Unix milliseconds.</summary>
		public long SetUnixMs;

		/// <summary>The unit the limit was entered in and is shown in.</summary>
		public AiSpeedUnit Unit;

		/// <summary>A copy of this one.</summary>
		public AiSpeedControlData Copy() {
			return (AiSpeedControlData) this.MemberwiseClone();
		}

		/// <summary>Whether the limit is switched on, above zero and covers a valid stretch of route.</summary>
		public bool InForce() {
			// A limit of zero or below is not in force. Neither is a NaN end, nor a stretch of
			// zero length or one running backwards.
			return this.Enabled && this.SpeedKph > 0.0 && !double.IsNaN(this.FromPosition) && !double.IsNaN(this.ToPosition) && this.ToPosition > this.FromPosition;
		}

		/// <summary>Equality compares every field, so two limits raised at different times are not the same one.</summary>
		public override bool Equals(object obj) {
			AiSpeedControlData other = obj as AiSpeedControlData;
			// double.Equals treats NaN as equal to NaN, so limits whose positions are both NaN
			// still compare equal, where == would not.
			return other != null && other.Id == this.Id && other.SpeedKph.Equals(this.SpeedKph) && other.FromPosition.Equals(this.FromPosition) && other.ToPosition.Equals(this.ToPosition) && other.SetBy == this.SetBy && other.SetUnixMs == this.SetUnixMs && other.Enabled == this.Enabled && other.Unit == this.Unit;
		}

		public override int GetHashCode() {
			// Hashing on Id alone agrees with Equals, because equal limits always share an Id.
			return this.Id;
		}

		/// <summary>What to show a signaller, in the unit the operator set.</summary>
		public override string ToString() {
			// The limit is always stored in km/h, and mph is only worked out for display. Example:
			// 80.4672 km/h shows as "50 mph (80.47 km/h)".
			string speed = this.Unit == AiSpeedUnit.Mph ? (this.SpeedKph / AiSpeedUnits.KphPerMph).ToString("0.#") + " mph (" + this.SpeedKph.ToString("0.##") + " km/h)" : this.SpeedKph.ToString("0.#") + " km/h";
			return "#" + this.Id + " " + speed + " " + this.FromPosition.ToString("0") + " m -> " + this.ToPosition.ToString("0") + " m" + (this.Enabled ? string.Empty : " (switched off)");
		}
	}

	/// <summary>The two units a temporary speed limit may be set in.</summary>
	public static class AiSpeedUnits {
		/// <summary>How many kilometres an hour one mile an hour is, exactly.</summary>
		public const double KphPerMph = 1.609344;

		/// <summary>The unit a limit is read as, with anything but miles an hour counted as km/h.</summary>
		public static AiSpeedUnit Known(AiSpeedUnit unit) {
			// Any value not known as Mph, including out-of-range ones, is read as km/h.
			return unit == AiSpeedUnit.Mph ? AiSpeedUnit.Mph : AiSpeedUnit.Kph;
		}
	}

	/// <summary>What one instruction raising or lifting temporary speed limits changed, as handed to the simulation loop to act on.</summary>
	public sealed class AiSpeedControlChange {
		/// <summary>The limit just raised, carrying the serial it was raised under.</summary>
		public AiSpeedControlData Added;

		/// <summary>Limits just lifted.</summary>
		public List<AiSpeedControlData> Removed = new List<AiSpeedControlData>();

		/// <summary>A limit just changed in place, as it stood and as it stands now.</summary>
		public AiSpeedControlData EditedFrom;
		public AiSpeedControlData EditedTo;
	}

	/// <summary>One scheduled blast of the horn, raised against a train mid-run.</summary>
	public class AiHornEventData {
		/// <summary>The serial this event was raised under.</summary>
		public int Id;

		/// <summary>Which of the train's horns it sounds.</summary>
		public AiHornType Horn = AiHornType.Primary;

		/// <summary>Where it lies along the route, in metres.</summary>
		public double Position;

		/// <summary>How many seconds a long blast lasts.</summary>
		public double DurationSeconds;

		/// <summary>The blast pattern: one of 'L' or 'S' per blast, empty meaning a single blast of `DurationSeconds`.</summary>
		public string Pattern = string.Empty;

		/// <summary>Which direction of travel sounds it.</summary>
		public AiHornDirection Direction;

		/// <summary>Whether this event is switched on.</summary>
		public bool Enabled = true;

		/// <summary>Whether it has been sounded already.</summary>
		public bool Fired;

		/// <summary>Who raised this event.</summary>
		public string SetBy = string.Empty;

		/// <summary>When it was raised, in Unix milliseconds.</summary>
		public long SetUnixMs;

		/// <summary>When it was last sounded, in Unix milliseconds.</summary>
		public long FiredUnixMs;

		/// <summary>Whether it sounds once only.</summary>
		public bool OneShot;

		public long LastSoundedUnixMs;

		/// <summary>How far clear of the event's position, in metres, a train has to be before the event counts as cleared.</summary>
		public const double ClearOfThePositionBy = 50.0;

		/// <summary>The index into a train's per-horn state an event of that type occupies.</summary>
		public static int SlotOf(AiHornType horn) {
			// The slot is the type's numeric value less one. Value 1 gives slot 0 and value 2
			// gives slot 1, while a value of 0 gives -1.
			return (byte) horn - 1;
		}

		public int Slot {
			get {
				return AiHornEventData.SlotOf(this.Horn);
			}
		}

		/// <summary>Whether a move from one place to another passed over this event's position in the direction it is aimed at.</summary>
		public bool Crosses(double previousPosition, double currentPosition) {
			if (currentPosition > previousPosition) {
				// A forward move sweeps over anything ahead of where it began, up to and including where it ends.
				if (this.Direction == AiHornDirection.Reverse) {
					return false;
				}

				// The interval is open at the start and closed at the end, so an event is counted
				// once across back-to-back moves. Example: with the event at 100, a move from 90
				// to 100 crosses it and the next move from 100 to 110 does not.
				return previousPosition < this.Position && this.Position <= currentPosition;
			}

			if (currentPosition < previousPosition) {
				// A reverse move sweeps back over anything behind where it began, down to and including where it ends.
				if (this.Direction == AiHornDirection.Forward) {
					return false;
				}

				return currentPosition <= this.Position && this.Position < previousPosition;
			}

			// A report with no movement never crosses anything.
			return false;
		}

		/// <summary>Whether a train that has just reported moving from one place to another should sound this event now.</summary>
		public bool ShouldFire(double previousPosition, double currentPosition) {
			// Fired blocks any repeat until ShouldArm has the event armed again.
			return this.Enabled && !this.Fired && this.Crosses(previousPosition, currentPosition);
		}

		/// <summary>Whether a train's whole length lies clear of this event's position.</summary>
		public bool Cleared(double frontPosition, double rearPosition) {
			double rear = Math.Min(frontPosition, rearPosition);
			double front = Math.Max(frontPosition, rearPosition);
			// Front and rear may arrive in either order. Example: with the train between 800 and
			// 1000, an event at 760 is not clear (it needs to be below 750), while one at 1051 is.
			return this.Position < rear - AiHornEventData.ClearOfThePositionBy || this.Position > front + AiHornEventData.ClearOfThePositionBy;
		}

		/// <summary>Whether a sounded event should be armed again once the train is clear of it.</summary>
		public bool ShouldArm(double frontPosition, double rearPosition) {
			return this.Fired && this.Cleared(frontPosition, rearPosition);
		}

		/// <summary>Whether reporting a one-shot event as cleared waits until its blast has stopped.</summary>
		public bool ClearReportWaits(bool stillSounding) {
			return this.OneShot && stillSounding;
		}

		/// <summary>How long the blast lasts in total, in seconds, for its pattern where it has one and `DurationSeconds` where it does not.</summary>
		public double TotalSeconds {
			get {
				return AiHornPattern.TotalSeconds(this.Pattern, this.DurationSeconds);
			}
		}

		/// <summary>A copy of this one.</summary>
		public AiHornEventData Copy() {
			return (AiHornEventData) this.MemberwiseClone();
		}

		/// <summary>Equality compares every field, so two events at the same place are not thereby the same event.</summary>
		public override bool Equals(object obj) {
			AiHornEventData other = obj as AiHornEventData;
			return other != null && other.Id == this.Id && other.Position.Equals(this.Position) && other.Horn == this.Horn && other.DurationSeconds.Equals(this.DurationSeconds) && other.Pattern == this.Pattern && other.Direction == this.Direction && other.Enabled == this.Enabled && other.Fired == this.Fired && other.FiredUnixMs == this.FiredUnixMs && other.LastSoundedUnixMs == this.LastSoundedUnixMs && other.SetBy == this.SetBy && other.SetUnixMs == this.SetUnixMs && other.OneShot == this.OneShot;
		}

		public override int GetHashCode() {
			return this.Id;
		}

		/// <summary>What to show a signaller.</summary>
		public override string ToString() {
			return "#" + this.Id + " " + this.Horn + " horn at " + this.Position.ToString("0") + " m, " + (string.IsNullOrEmpty(this.Pattern) ? this.DurationSeconds.ToString("0.#") + " s" : AiHornPattern.InWords(this.Pattern)) + ", " + this.Direction + (this.OneShot ? ", one-time" : string.Empty) + (this.Enabled ? string.Empty : ", switched off") + (this.Fired ? ", sounded" : string.Empty);
		}
	}

	/// <summary>What one instruction raising or removing a scheduled horn event changed, as handed to the simulation loop.</summary>
	public sealed class AiHornEventChange {
		/// <summary>The event just raised, carrying the serial it was raised under.</summary>
		public AiHornEventData Added;

		/// <summary>Events just removed.</summary>
		public List<AiHornEventData> Removed = new List<AiHornEventData>();

		/// <summary>An event just changed in place, as it stood and as it stands now.</summary>
		public AiHornEventData EditedFrom;
		public AiHornEventData EditedTo;
	}

	/// <summary>The blast pattern a horn request may carry, and how one is judged.</summary>
	public static class AiHornPattern {
		public const char LongBlast = 'L';
		public const char ShortBlast = 'S';

		/// <summary>The most blasts one pattern may hold.</summary>
		public const int MaximumBlasts = 16;

		private static readonly char[] Separators = new char[] { ' ', '\t', '\r', '\n', ',', '-' };

		/// <summary>Normalises one of the forms a player can type a pattern in down to one 'L'/'S' string, refusing anything that is neither.</summary>
		/// <remarks>
		/// Words and single characters are taken interchangeably along with any of the separators in <see cref="Separators" />
		/// between them, and a whole word is read before any of its characters are, so "short" is one blast rather than five letters.
		/// </remarks>
		public static bool TryParse(string text, out string pattern, out string refusal) {
			pattern = string.Empty;
			refusal = null;
			// Null or empty is accepted as no pattern, which means a single blast of the duration.
			if (string.IsNullOrEmpty(text)) {
				return true;
			}

			System.Text.StringBuilder blasts = new System.Text.StringBuilder();
			// RemoveEmptyEntries lets separators repeat or mix. Example: "long-short, S" gives
			// "LSS".
			foreach (string token in text.Split(AiHornPattern.Separators, StringSplitOptions.RemoveEmptyEntries)) {
				// Whole words are matched before letters. Read letter by letter, "short" would be
				// refused at 'h'.
				if (string.Equals(token, "long", StringComparison.OrdinalIgnoreCase)) {
					blasts.Append(AiHornPattern.LongBlast);
					continue;
				}

				if (string.Equals(token, "short", StringComparison.OrdinalIgnoreCase)) {
					blasts.Append(AiHornPattern.ShortBlast);
					continue;
				}

				// A token such as "LLSL" is taken letter by letter, and lower case is accepted.
				// The first other character refuses the whole text and leaves the pattern empty.
				foreach (char character in token) {
					char upper = char.ToUpperInvariant(character);
					if (upper != AiHornPattern.LongBlast && upper != AiHornPattern.ShortBlast) {
						refusal = "A horn pattern is a sequence of long and short blasts, written \"long long short long\" or \"LLSL\". '" + character + "' is neither.";
						return false;
					}

					blasts.Append(upper);
				}
			}

			// The cap applies to the blasts counted, not to the text typed. "long" counts as one
			// blast, and 17 blasts are refused.
			if (blasts.Length > AiHornPattern.MaximumBlasts) {
				refusal = "A horn pattern may have at most " + AiHornPattern.MaximumBlasts + " blasts; that one has " + blasts.Length + ".";
				return false;
			}

			pattern = blasts.ToString();
			return true;
		}

		/// <summary>What to say about a pattern that could not be taken, or null where it could.</summary>
		public static string Refuse(string text) {
			string pattern;
			string refusal;
			// The result is ignored because refusal stays null on success.
			AiHornPattern.TryParse(text, out pattern, out refusal);
			return refusal;
		}

		/// <summary>The canonical 'L'/'S' form a pattern takes for sending and comparing, empty where `TryParse` would refuse one outright.</summary>
		public static string Normalize(string text) {
			string pattern;
			string refusal;
			if (!AiHornPattern.TryParse(text, out pattern, out refusal)) {
				// A refused text yields empty, which reads the same as no pattern, a single blast.
				return string.Empty;
			}

			return pattern;
		}

		/// <summary>What to show a signaller, spelled out in words.</summary>
		public static string InWords(string pattern) {
			if (string.IsNullOrEmpty(pattern)) {
				return string.Empty;
			}

			string[] words = new string[pattern.Length];
			for (int i = 0; i < pattern.Length; i++) {
				// Any character other than S, in either case, reads as long.
				words[i] = char.ToUpperInvariant(pattern[i]) == AiHornPattern.ShortBlast ? "short" : "long";
			}

			return string.Join(" ", words);
		}

		/// <summary>How long one blast lasts, a long one running to `durationSeconds` and a short one to a fraction of it.</summary>
		public static double BlastSeconds(char blast, double durationSeconds) {
			return char.ToUpperInvariant(blast) == AiHornPattern.ShortBlast ? durationSeconds * AiHornPattern.ShortBlastFraction : durationSeconds;
		}

		/// <summary>How long a whole pattern lasts, in seconds, where no pattern means a single blast of `durationSeconds`.</summary>
		public static double TotalSeconds(string pattern, double durationSeconds) {
			if (string.IsNullOrEmpty(pattern)) {
				return durationSeconds;
			}

			// Gaps fall only between blasts, with none before or after. Example: "LSL" at 3 s
			// gives 3 + 1 + 1 + 1 + 3 = 9 s.
			double total = 0.0;
			for (int i = 0; i < pattern.Length; i++) {
				if (i > 0) {
					total += durationSeconds * AiHornPattern.GapFraction;
				}

				total += AiHornPattern.BlastSeconds(pattern[i], durationSeconds);
			}

			return total;
		}

		public const double ShortBlastFraction = 1.0 / 3.0;
		public const double GapFraction = 1.0 / 3.0;
	}
}
