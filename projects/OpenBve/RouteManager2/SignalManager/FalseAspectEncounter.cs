using System;
using System.Collections.Generic;

namespace RouteManager2.SignalManager {
	/// <summary>One encounter with a signal that has a fixed false aspect -- the small state
	/// machine around FalseAspectPlan.</summary>
	/// <remarks>
	///   The player meets the plan through Overlay: the class to draw instead of the real one.
	///   Nothing else about the signal is touched, so the real aspect shows the moment Overlay goes
	///   back to None.
	///
	///   Step is given the forward distance to the signal as well as the speed.  A change in that
	///   distance over a single step that is larger than the speed allows is treated as a jump and
	///   aborts the encounter.  Passing the signal, the signal no longer being eligible, backing out
	///   beyond the window and a change of train end it as well.
	/// </remarks>
	public sealed class FalseAspectEncounter {
		/// <summary>How far the train may have moved from one step to the next, beyond what its own
		/// speed says it could, before the step is taken for a jump.  A snap of more than this
		/// aborts the encounter.</summary>
		public const double JumpSlackMetres = 10.0;

		/// <summary>
		/// Plan is the plan as drawn; Running may be a compressed copy of it. WindowMetres decides
		/// entry only, since backing out is measured against the fixed
		/// SignalFalseAspect.WindowMetres.
		/// </summary>
		public readonly FalseAspectPlan Plan;
		public readonly FalseAspectClasses Available;
		public readonly double WindowMetres;

		/// <summary>Raised once, the first time a false aspect is drawn.</summary>
		public event Action<FalseAspectShown> Shown;
		/// <summary>Raised when an encounter that has drawn something comes to an end.</summary>
		public event Action<FalseAspectEnded> Ended;
		/// <summary>
		/// Raised on every abort, even when nothing was ever drawn, and after any Ended that Abort
		/// raises.
		/// </summary>
		public event Action<FalseAspectAbortReason> Aborted;

		public FalseAspectEncounterState State { get; private set; }
		/// <summary>The plan actually running -- Plan itself, or a compression of it created when the
		/// approach turned out to be too short.  null until the encounter is Showing.</summary>
		public FalseAspectPlan Running { get; private set; }
		/// <summary>The class the player should see instead of the real one now -- or None.</summary>
		public FalseAspectClass Overlay { get; private set; }
		/// <summary>
		/// Meaningful only once State is Aborted.
		/// </summary>
		public FalseAspectAbortReason AbortReason { get; private set; }
		/// <summary>True once anything of the encounter has been drawn to the player.  The ended
		/// event is raised only when this has happened, so a passed-by signal announces
		/// nothing.</summary>
		public bool HasShown { get; private set; }
		/// <summary>Seconds into the Running plan.</summary>
		public double ShowingSeconds { get; private set; }

		/// <summary>How long it would take to reach the signal if nothing ever changed again --
		/// measured the first time the train is seen moving while waiting and held from then on.
		/// NaN until then, and again whenever the train stands.</summary>
		double approachAtEntry = double.NaN;
		/// <summary>
		/// Real seconds of settling still owed; set only when Settling begins.
		/// </summary>
		double settleLeft;
		/// <summary>
		/// Real seconds the train has stood inside the standing window; reset whenever it moves or
		/// stands outside that window.
		/// </summary>
		double stoppedFor;
		/// <summary>
		/// Real seconds since Done or Aborted; it times the redraw tail.
		/// </summary>
		double sinceEnd;
		/// <summary>
		/// True once the train has been seen outside the window while eligible. An encounter opened
		/// inside the window starts with this false and so has to settle first.
		/// </summary>
		bool approachSeen;
		bool redrawSoon;
		/// <summary>
		/// Makes the step that begins showing count as second 0 rather than adding its own dtReal.
		/// </summary>
		bool beganThisFrame;
		/// <summary>
		/// NaN until the first step, so the first step is never taken for a jump.
		/// </summary>
		double lastDistance = double.NaN;
		double lastSpeed;

		/// <summary>
		/// The class being drawn; it may be picked again mid-run when the real aspect changes.
		/// </summary>
		FalseAspectClass falseClass = FalseAspectClass.None;
		/// <summary>
		/// -1 so that the first spell drawn is counted.
		/// </summary>
		int lastSpellShown = -1;
		int spellsShown;
		/// <summary>
		/// Real seconds the overlay stood, added at the start of the following step.
		/// </summary>
		double falseSeconds;
		readonly List<FalseAspectClass> classesShown = new List<FalseAspectClass>();
		/// <summary>
		/// trueAtStart, distanceAtStart and speedAtStart describe the moment of Begin, and both
		/// events report them.
		/// </summary>
		FalseAspectClass trueAtStart = FalseAspectClass.None;
		double distanceAtStart;
		double speedAtStart;

		/// <summary>
		/// openedInside is true when the train is already inside the window as the encounter is
		/// created; such an encounter must settle before anything can start.
		/// </summary>
		public FalseAspectEncounter(FalseAspectPlan plan, FalseAspectClasses available, double windowMetres, bool openedInside) {
			if (plan == null) throw new ArgumentNullException("plan");
			Plan = plan;
			Available = available;
			WindowMetres = windowMetres;
			approachSeen = !openedInside;
			State = FalseAspectEncounterState.Outside;
			Overlay = FalseAspectClass.None;
		}

		/// <summary>Whether the encounter needs frames of its own: while showing, while waiting
		/// close to its start, and for a short tail after an encounter that has drawn something
		/// ends, so that whatever watches the drawing sees it change back.</summary>
		public bool Redraw {
			get {
				switch (State) {
					case FalseAspectEncounterState.Showing:
						return true;
					case FalseAspectEncounterState.Waiting:
						return redrawSoon;
					case FalseAspectEncounterState.Done:
					case FalseAspectEncounterState.Aborted:
						// With RedrawTailSeconds at 1.1 this keeps frames coming for 1.1 real
						// seconds after the end, and only if something was drawn.
						return HasShown && sinceEnd < SignalFalseAspect.RedrawTailSeconds;
					default:
						return false;
				}
			}
		}

		public bool IsOver {
			get { return State == FalseAspectEncounterState.Done || State == FalseAspectEncounterState.Aborted; }
		}

		/// <summary>Advance one simulated step.  distance is the forward train distance to the
		/// watched signal (negative = train has passed it), speed is the train speed in m/s, and
		/// timeFactor is how much faster the simulated clock runs than the real one for this step.
		/// eligible is whether the rules allow this signal to be faked at all this passing.
		/// trainChanged and jumped are the caller's edge flags.  trueClass is the real aspect.
		/// Returns Overlay.</summary>
		public FalseAspectClass Step(double dtReal, double distance, double speed, double timeFactor,
			FalseAspectClass trueClass, bool eligible, bool jumped, bool trainChanged) {
			return Step(dtReal, double.NaN, distance, speed, timeFactor, trueClass, eligible, jumped, trainChanged);
		}

		/// <summary>Advance one step.  dtSimulated is only used to judge whether the train jumped;
		/// when it is NaN, dtReal times timeFactor is taken instead.  Settling, waiting and the
		/// running plan all count in real seconds.</summary>
		/// <param name="dtSimulated">Seconds this step covers on the simulated clock, or NaN.</param>
		public FalseAspectClass Step(double dtReal, double dtSimulated, double distance, double speed, double timeFactor,
			FalseAspectClass trueClass, bool eligible, bool jumped, bool trainChanged) {
			// Negative or NaN steps count as no time passing. A zero step never starts a false
			// aspect (see Wait).
			if (dtReal < 0 || double.IsNaN(dtReal)) dtReal = 0;
			if (timeFactor <= 0 || double.IsNaN(timeFactor)) timeFactor = 1;
			if (double.IsNaN(dtSimulated)) dtSimulated = dtReal * timeFactor;
			// An infinite simulated step becomes 0, which leaves only JumpSlackMetres as the
			// change the jump test allows.
			if (dtSimulated < 0 || double.IsInfinity(dtSimulated)) dtSimulated = 0;

			// Counts the previous step's overlay over this step's time, so FalseSeconds is up to
			// date when Ended is raised further down.
			if (Overlay != FalseAspectClass.None) falseSeconds += dtReal;
			// Only Wait sets this, so it holds for a single step.
			redrawSoon = false;

			// Done and Aborted are final: nothing below runs again and the overlay stays None.
			if (IsOver) {
				sinceEnd += dtReal;
				Overlay = FalseAspectClass.None;
				return Overlay;
			}

			// The jump test has to read the previous distance and speed before they are
			// overwritten. They are updated even on a step that then ends the encounter.
			bool stepped = SteppedTooFar(distance, speed, dtSimulated);
			lastDistance = distance;
			lastSpeed = speed;

			// Order matters here. A train change wins over a jump, and a jump that lands past the
			// signal reports Jumped, not Passed.
			if (trainChanged) { Abort(FalseAspectAbortReason.TrainChanged); return Overlay; }
			if (jumped || stepped) { Abort(FalseAspectAbortReason.Jumped); return Overlay; }
			// This also ends an encounter that never left Outside. Ended is raised only if
			// something was drawn.
			if (distance <= 0) { Finish(FalseAspectEndReason.Passed); return Overlay; }

			// Compared with the fixed 400 m rather than this encounter's WindowMetres. A train
			// that backs out of a shorter window but stays within 400 m keeps the encounter and is
			// merely no longer inside (now is false).
			if (State != FalseAspectEncounterState.Outside && distance > SignalFalseAspect.WindowMetres) {
				Abort(FalseAspectAbortReason.BackedOut); return Overlay;
			}

			bool now = distance <= WindowMetres;

			if (!eligible) {
				// Not allowed to lie here: forget the approach, end a running false aspect and fall
				// back to Outside.
				approachSeen = false;
				if (State == FalseAspectEncounterState.Showing) { Finish(FalseAspectEndReason.NotEligible); return Overlay; }
				State = FalseAspectEncounterState.Outside;
				Overlay = FalseAspectClass.None;
				return Overlay;
			}

			// Arriving from outside the window while eligible goes straight to Waiting and falls
			// through to the Waiting check on the same step.
			if (State == FalseAspectEncounterState.Outside) {
				if (!now) {
					approachSeen = true;
					Overlay = FalseAspectClass.None;
					return Overlay;
				}
				if (approachSeen) {
					State = FalseAspectEncounterState.Waiting;
				} else {
					// The window was entered without an approach being seen: settle first.
					State = FalseAspectEncounterState.Settling;
					settleLeft = SignalFalseAspect.SettleSeconds;
					stoppedFor = 0;
					approachAtEntry = double.NaN;
					Overlay = FalseAspectClass.None;
					return Overlay;
				}
			}

			// Counts in real seconds. When it runs out, the same step carries on into Waiting.
			if (State == FalseAspectEncounterState.Settling) {
				settleLeft -= dtReal;
				if (settleLeft > 0) {
					Overlay = FalseAspectClass.None;
					return Overlay;
				}
				State = FalseAspectEncounterState.Waiting;
			}

			if (State == FalseAspectEncounterState.Waiting) {
				Overlay = FalseAspectClass.None;
				// Outside this encounter's window Wait is not called, so stoppedFor and
				// approachAtEntry keep their values until the train is back inside.
				if (!now || !Wait(dtReal, distance, speed, timeFactor, trueClass)) return Overlay;
			}

			// Reached when the encounter is already Showing or when Wait has just called Begin.
			return Show(dtReal, distance, speed, trueClass);
		}

		/// <summary>Abandon the encounter.  If a false aspect was being shown, Ended is raised with
		/// reason Aborted first.</summary>
		public void Abort(FalseAspectAbortReason reason) {
			// Does nothing once the encounter is over. When Ended is due, it is raised before
			// Aborted.
			if (IsOver) return;
			if (State == FalseAspectEncounterState.Showing && HasShown) RaiseEnded(FalseAspectEndReason.Aborted);
			State = FalseAspectEncounterState.Aborted;
			AbortReason = reason;
			Overlay = FalseAspectClass.None;
			sinceEnd = 0;
			Aborted?.Invoke(reason);
		}

		/// <summary>Decides whether the false aspect starts on this step.  A train standing inside the
		/// standing window starts it after the plan's StoppedWait; a moving one once the time left to
		/// the signal has shrunk to the planned start.</summary>
		bool Wait(double dtReal, double distance, double speed, double timeFactor, FalseAspectClass trueClass) {
			// Picked from the current real aspect on every step. None means the signal can show
			// nothing but the true class, and then nothing starts.
			FalseAspectClass candidate = SignalFalseAspect.PickFalse(trueClass, Plan.ColourDraw, Available);
			if (speed < SignalFalseAspect.StandingSpeed) {
				// Standing forgets the measured approach, so moving off again measures it afresh.
				approachAtEntry = double.NaN;
				// Backing faster than StandingSpeed also counts as not standing in the window.
				bool standingInWindow = speed > -SignalFalseAspect.StandingSpeed
					&& distance >= SignalFalseAspect.MinDistanceMetres
					&& distance <= SignalFalseAspect.StandingWindowMetres;
				if (!standingInWindow) {
					stoppedFor = 0;
					return false;
				}
				stoppedFor += dtReal;
				// At standing speed EndByDistance is its 10 m floor, so a train standing 10 m or
				// less short of the signal never starts it, although stoppedFor keeps counting.
				if (candidate == FalseAspectClass.None || distance <= SignalFalseAspect.EndByDistance(speed, trueClass, candidate)) return false;
				if (stoppedFor >= Plan.StoppedWait) {
					// A step of zero real time never begins a false aspect.
					if (dtReal <= 0) return false;
					Begin(Plan, distance, speed, trueClass);
					return true;
				}
				redrawSoon = stoppedFor + SignalFalseAspect.RedrawLeadSeconds >= Plan.StoppedWait;
				return false;
			}

			stoppedFor = 0;
			if (candidate == FalseAspectClass.None) return false;
			double endBy = SignalFalseAspect.EndByDistance(speed, trueClass, candidate);
			// Real seconds until the train reaches the end-by point; speed is in simulated m/s, so
			// timeFactor converts it. E.g. 400 m away at 20 m/s, with an end-by of 20 m and
			// timeFactor 1, gives 19 s.
			double approach = (distance - endBy) / (speed * timeFactor);
			if (double.IsNaN(approachAtEntry)) approachAtEntry = approach;
			double needed = Plan.DurationSeconds + SignalFalseAspect.CompressMarginSeconds;
			// startAt lies StartFraction of the way from the entry approach down to what the plan
			// needs. E.g. needed 6.5 s, approachAtEntry 19 s and StartFraction 0.4 give 6.5 + 12.5
			// * 0.6 = 14, so it begins once 14 s remain. When approachAtEntry is below needed,
			// startAt falls between the two and the plan starts at once, compressed.
			double startAt = needed + (approachAtEntry - needed) * (1 - Plan.StartFraction);
			// Checked after approachAtEntry has been fixed, so a first sighting that is too short
			// still sets it.
			if (approach < SignalFalseAspect.MinAvailableSeconds) return false;
			if (approach <= startAt) {
				if (dtReal <= 0) return false;
				// Compress hands back Plan itself when the approach leaves room for it unchanged.
				Begin(SignalFalseAspect.Compress(Plan, approach), distance, speed, trueClass);
				return true;
			}
			redrawSoon = approach - SignalFalseAspect.RedrawLeadSeconds <= startAt;
			return false;
		}

		void Begin(FalseAspectPlan running, double distance, double speed, FalseAspectClass trueClass) {
			// falseClass comes from the drawn Plan's ColourDraw, which compression keeps.
			Running = running;
			State = FalseAspectEncounterState.Showing;
			ShowingSeconds = 0;
			beganThisFrame = true;
			falseClass = SignalFalseAspect.PickFalse(trueClass, Plan.ColourDraw, Available);
			trueAtStart = trueClass;
			distanceAtStart = distance;
			speedAtStart = speed;
		}

		FalseAspectClass Show(double dtReal, double distance, double speed, FalseAspectClass trueClass) {
			if (beganThisFrame) beganThisFrame = false;
			else ShowingSeconds += dtReal;

			// Checked before anything is drawn, so the step that reaches the duration shows None.
			if (ShowingSeconds >= Running.DurationSeconds) {
				Finish(FalseAspectEndReason.Completed);
				return Overlay;
			}
			// The real aspect may have changed under the false one: pick again if they now agree.
			if (falseClass == trueClass || !SignalFalseAspect.Has(Available, falseClass))
				falseClass = SignalFalseAspect.PickFalse(trueClass, Plan.ColourDraw, Available);
			// Uses the current speed, so speeding up during the run can end it early with
			// TooClose.
			if (falseClass != FalseAspectClass.None && distance <= SignalFalseAspect.EndByDistance(speed, trueClass, falseClass)) {
				Finish(FalseAspectEndReason.TooClose);
				return Overlay;
			}

			int spell = Running.SpellAt(ShowingSeconds);
			// Inside a gap, or with no class to fake, the encounter stays Showing with nothing
			// drawn.
			if (spell < 0 || falseClass == FalseAspectClass.None || trueClass == FalseAspectClass.None) {
				Overlay = FalseAspectClass.None;
				return Overlay;
			}

			Overlay = falseClass;
			// Counts changes of spell index, so each spell is counted once.
			if (spell != lastSpellShown) {
				spellsShown++;
				lastSpellShown = spell;
			}
			if (!classesShown.Contains(falseClass)) classesShown.Add(falseClass);
			if (!HasShown) {
				HasShown = true;
				// Raised on the first step that actually draws; the distance and speed reported
				// are those at Begin.
				Shown?.Invoke(new FalseAspectShown {
					Plan = Running,
					DistanceM = distanceAtStart,
					SpeedMs = speedAtStart,
					TrueClass = trueClass,
					FalseClass = falseClass
				});
			}
			return Overlay;
		}

		void Finish(FalseAspectEndReason reason) {
			// Ended only for an encounter that was Showing and drew something.
			bool wasShowing = State == FalseAspectEncounterState.Showing && HasShown;
			State = FalseAspectEncounterState.Done;
			Overlay = FalseAspectClass.None;
			sinceEnd = 0;
			if (wasShowing) RaiseEnded(reason);
		}

		void RaiseEnded(FalseAspectEndReason reason) {
			// FalseClasses is a copy, so later changes to classesShown do not reach the handler.
			Ended?.Invoke(new FalseAspectEnded {
				Reason = reason,
				Spells = spellsShown,
				FalseSeconds = falseSeconds,
				FalseClasses = classesShown.ToArray(),
				TrueClass = trueAtStart,
				DistanceM = distanceAtStart,
				SpeedMs = speedAtStart
			});
		}

		/// <summary>
		/// The change allowed is twice the faster of this and the previous speed over dtSimulated,
		/// plus JumpSlackMetres. E.g. 25 m/s over 0.02 s allows 25 * 0.02 * 2 + 10 = 11 m.
		/// </summary>
		bool SteppedTooFar(double distance, double speed, double dtSimulated) {
			// There is no previous reading on the first step.
			if (double.IsNaN(lastDistance)) return false;
			double fastest = Math.Max(Math.Abs(speed), Math.Abs(lastSpeed));
			return Math.Abs(distance - lastDistance) > fastest * dtSimulated * 2 + JumpSlackMetres;
		}
	}
}
