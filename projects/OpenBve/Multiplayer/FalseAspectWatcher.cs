/*
 * Once per frame, Frame finds the first visible signal ahead of the train's front, steps finished
 * encounters still held in tails, steps or opens the single current encounter, and collects each
 * section's aspect into drawing; Apply then writes those values onto the sections and clears any
 * section drawn last frame but not this one. The encounter events Shown and Ended become
 * FalseAspectSeenData handed to Report, and each step is traced through Trace. The handlers read
 * frame and frameSections, which Frame stores before stepping anything. Reset aborts the current
 * encounter without reporting and clears everything drawn.
 */
using System;
using System.Collections.Generic;
using Multiplayer;
using RouteManager2.SignalManager;

namespace OpenBve.Multiplayer {
	// Decides, a frame at a time, which false aspect a signal shows to this client's train while a misreading
	// runs, writes it onto the sections for drawing, and reports what the driver saw.
	internal sealed class FalseAspectWatcher {
		// One encounter between this client's train and a signal that can lie.
		private sealed class Watch {
			internal FalseAspectEncounter Encounter;
			internal int Section;
			/// <summary>
			/// The section's FalseAspectSeed at opening; once the section's seed differs,
			/// StepCurrent aborts with Replaced and OnEnded sends nothing.
			/// </summary>
			internal uint Seed;
			/// <summary>
			/// The train object at opening; a different train in a later frame is passed to Step as
			/// a change of train.
			/// </summary>
			internal object Train;
			/// <summary>
			/// The watcher's running counter at opening, fed into the plan and into every trace.
			/// </summary>
			internal int Ordinal;
			/// <summary>
			/// Signal position minus train front, refreshed each step; positive while the signal is
			/// still ahead.
			/// </summary>
			internal double Distance;
			// Whether a Seen report went out, the condition for sending the Ended one.
			internal bool Reported;
			// The light last drawn from this encounter, and the steady aspect under it; -1 until seen.
			internal int DrawnIndex = -1;
			internal int TrueIndex = -1;
			/// <summary>
			/// Aspect number of TrueIndex, fixed at the first Shown and sent in both reports.
			/// </summary>
			internal int TrueNumber = -1;
		}

		// Encounters that are over but still need redrawing until their lights settle.
		private readonly List<Watch> tails = new List<Watch>();
		/// <summary>
		/// At most one encounter is current; a new one opens only while this is null.
		/// </summary>
		private Watch current;
		/// <summary>
		/// Never reset, Reset included, so an encounter reopened at the same signal and seed gets a
		/// different plan.
		/// </summary>
		private int ordinal;

		/// <summary>
		/// Section index to this frame's drawing, rebuilt every Frame.
		/// </summary>
		private readonly Dictionary<int, Drawing> drawing = new Dictionary<int, Drawing>();
		/// <summary>
		/// Sections written by the last Apply, so any dropped this frame can be set back to -1.
		/// </summary>
		private readonly HashSet<int> written = new HashSet<int>();
		/// <summary>
		/// Scratch list, because written cannot be changed while it is being enumerated.
		/// </summary>
		private readonly List<int> stale = new List<int>();
		private RouteManager2.SignalManager.Section[] frameSections;
		private FalseAspectFrame frame;
		/// <summary>
		/// Values from the previous frame for jump and advance detection; NaN means no previous
		/// front.
		/// </summary>
		private int lastNext = -1;
		private double lastFront = double.NaN;
		// The last finished encounter, so the same signal, seed and train are not opened again.
		private int doneSection = -1;
		private uint doneSeed;
		private object doneTrain;

		/// <summary>
		/// Raised with each Shown or Ended report that MayReport allows.
		/// </summary>
		internal event Action<FalseAspectSeenData> Report;

		/// <summary>
		/// Receives a kind and key/value pairs; Note builds nothing without a subscriber.
		/// </summary>
		internal event Action<string, (string, object)[]> Trace;

		internal int Ordinal { get { return ordinal; } }
		internal FalseAspectEncounter Encounter { get { return current == null ? null : current.Encounter; } }
		internal int EncounterSection { get { return current == null ? -1 : current.Section; } }
		/// <summary>
		/// Sum of the cleaned DtReal steps, kept across Reset.
		/// </summary>
		private double clock;
		internal double Clock { get { return clock; } }

		// Advances every light this client is deciding, then writes the result onto the sections.
		internal void Frame(RouteManager2.SignalManager.Section[] sections, FalseAspectFrame f) { if (sections == null) return;
			// A non-finite or negative step is treated as no step at all.
			if (f.DtReal < 0 || double.IsNaN(f.DtReal) || double.IsInfinity(f.DtReal)) f.DtReal = 0;
			if (f.DtSimulated < 0 || double.IsNaN(f.DtSimulated) || double.IsInfinity(f.DtSimulated)) f.DtSimulated = 0;
			// A zero, negative or NaN time factor becomes 1.
			if (f.TimeFactor <= 0 || double.IsNaN(f.TimeFactor)) f.TimeFactor = 1;
			clock += f.DtReal;
			frameSections = sections;
			frame = f;
			var driving = f.Train != null;
			// Without a train, next is -1, so no encounter opens and a running one aborts with
			// NoTrain.
			int next = driving ? NextVisible(sections, f.Front) : -1;

			// advanced means the next signal changed to the one right after lastNext, with no
			// train change or jump; the train passed a signal in order.
			bool resynced = lastValid && !ReferenceEquals(f.Train, lastTrain);
			bool jumped = driving && lastValid && !resynced && (f.Jumping || SteppedFar(f));
			bool advanced = driving && lastValid && !resynced && !jumped && next >= 0 && lastNext >= 0 && next != lastNext && PreviousVisible(sections, next) == lastNext;
			// Once the train leaves that signal behind, changes train or jumps, the same signal
			// may be opened again.
			if (doneSection >= 0 && ((next != doneSection || f.Train != doneTrain) || jumped)) doneSection = -1;

			drawing.Clear();

			// Runs backwards so RemoveAt skips nothing. Tails are drawn with index -1, so a
			// current encounter drawing the same section later this frame sets the index, while
			// Redraw flags are ORed together.
			for (int t = tails.Count - 1; t >= 0; t--) {
				var w = tails[t];
				w.Encounter.Step(f.DtReal, 0, 0, f.TimeFactor, FalseAspectClass.None, false, false, false);
				if (w.Encounter.Redraw && w.Section < sections.Length && sections[w.Section] != null) Draw(w.Section, -1, true);
				else tails.RemoveAt(t);
			}

			if (current != null) StepCurrent(sections, f, next);

			if (current == null && driving && !f.Jumping && next >= 0 && CanOpen(sections[next])
				&& (doneSection != next || doneSeed != sections[next].FalseAspectSeed || doneTrain != f.Train)) {
				// openedInside is true whenever the signal came into view other than by passing
				// the previous one, such as after a jump, a train change or the first frame.
				// Stepping at once lets it draw this frame.
				Open(sections, f, next, !advanced);
				StepCurrent(sections, f, next);
			}

			Apply(sections);
			lastValid = driving;
			lastTrain = f.Train;
			lastNext = next;
			lastFront = f.Front;
			lastSpeed = f.Speed;
		}

		private bool lastValid;
		private object lastTrain;
		private double lastSpeed;

		// Aborts the running encounter without reporting, and clears every light this client has drawn.
		internal void Reset(RouteManager2.SignalManager.Section[] sections) {
			if (current != null) {
				// While quiet, MayReport refuses, so an Ended raised by this abort is not
				// reported; finally clears it even if Abort throws.
				quiet = true;
				try {
					current.Encounter.Abort(FalseAspectAbortReason.Reset);
				} finally {
					quiet = false;
				}
			}
			current = null;
			tails.Clear();
			drawing.Clear();
			if (sections != null) foreach (int i in written) if (i < sections.Length && sections[i] != null) { sections[i].LocalFalseAspect = -1; sections[i].LocalFalseAspectRedraw = false; }
			written.Clear();
			lastValid = false;
			lastTrain = null;
			lastNext = -1;
			lastFront = double.NaN;
			lastSpeed = 0;
			doneSection = -1;
			doneTrain = null;
			frameSections = null;
		}

		private bool quiet;

		// Whether this signal can lie at all.
		private static bool CanOpen(RouteManager2.SignalManager.Section s) {
			// A seed of 0 never opens an encounter.
			return s != null && s.FalseAspectSeed != 0 && LastsAt(s) && SignalFalseAspect.CanLie(s.Aspects);
		}

		private static bool LastsAt(RouteManager2.SignalManager.Section s) {
			// Only failure effects 0 and 9 keep an encounter going; any other value aborts a
			// running one as Replaced.
			return !s.DispatcherDark && (s.FailureEffect == 0 || s.FailureEffect == 9);
		}

		private void Open(RouteManager2.SignalManager.Section[] sections, FalseAspectFrame f, int index, bool openedInside) {
			var s = sections[index];
			int id = ordinal++;
			// The plan depends on seed, section index, client id and ordinal, so two clients or
			// two passes draw different plans.
			var plan = SignalFalseAspect.Plan(s.FalseAspectSeed, index, f.ClientId, id);
			int before = PreviousVisible(sections, index);
			// Window comes from the spacing back to the previous visible signal, or infinity when
			// there is none.
			double window = SignalFalseAspect.Window(before >= 0 ? s.TrackPosition - sections[before].TrackPosition : double.PositiveInfinity);
			var watch = new Watch {
				Encounter = new FalseAspectEncounter(plan, SignalFalseAspect.AvailableClasses(s.Aspects), window, openedInside),
				Section = index, Seed = s.FalseAspectSeed, Train = f.Train, Ordinal = id,
				Distance = s.TrackPosition - f.Front
			};
			// Each handler captures its own watch, so a finished encounter held in tails still
			// reports against its section.
			watch.Encounter.Shown += show => OnShown(watch, show);
			watch.Encounter.Ended += end => OnEnded(watch, end);
			watch.Encounter.Aborted += reason => Note(watch, "aborted", ("reason", reason.ToString()));
			current = watch;
			Note(watch, "open", ("openedInside", openedInside), ("window", window), ("effect", s.FailureEffect),
				("spells", plan.Spells), ("falseSeconds", plan.TotalFalseSeconds), ("durationSeconds", plan.DurationSeconds),
				("startFraction", plan.StartFraction), ("stoppedWait", plan.StoppedWait), ("colourDraw", plan.ColourDraw));
		}

		private void StepCurrent(RouteManager2.SignalManager.Section[] sections, FalseAspectFrame f, int next) {
			var w = current;
			var e = w.Encounter;
			var s = w.Section < sections.Length ? sections[w.Section] : null;

			if (s == null || s.FalseAspectSeed != w.Seed || !LastsAt(s)) e.Abort(FalseAspectAbortReason.Replaced);
			else if (f.Train == null)                                    e.Abort(FalseAspectAbortReason.NoTrain);
			else {
				w.Distance = s.TrackPosition - f.Front;
				w.TrueIndex = s.SteadyDisplayAspectIndex(f.RouteTime);
				var truth = SignalFalseAspect.ClassOf(s.Aspects, w.TrueIndex);
				// Own position counts only when a person drives, the client is connected and the
				// section is not resetting on the shared clock.
				var ownPosition = f.PersonDriving && f.Connected && !s.ResetRunning(f.SharedClock);
				e.Step(f.DtReal, f.DtSimulated, w.Distance, f.Speed, f.TimeFactor, truth, ownPosition, f.Jumping, !ReferenceEquals(f.Train, w.Train));
				// The next visible signal is no longer this one while it is still ahead.
				if (!e.IsOver && next != w.Section && w.Distance > 0) e.Abort(FalseAspectAbortReason.Passed);
			}

			// -1 when nothing false is overlaid or the section is gone.
			int drawn = s != null && e.Overlay != FalseAspectClass.None ? SignalFalseAspect.IndexForClass(s.Aspects, e.Overlay) : -1;
			if (drawn != w.DrawnIndex) {
				// Logged only on change.
				w.DrawnIndex = drawn;
				Note(w, "edge", ("drawn", drawn), ("drawnNumber", Number(s, drawn)), ("trueIndex", w.TrueIndex),
					("trueNumber", Number(s, w.TrueIndex)), ("distance", w.Distance), ("speed", f.Speed),
					("showingSeconds", e.ShowingSeconds));
			}

			if (s != null) Draw(w.Section, drawn, e.Redraw);

			if (!e.IsOver) return;

			current = null;
			// These reasons leave the signal openable again. Any other ending records doneSection,
			// doneSeed and doneTrain, which blocks a reopen until the train moves on.
			bool risen = e.State == FalseAspectEncounterState.Aborted && (e.AbortReason == FalseAspectAbortReason.NoFalse || e.AbortReason == FalseAspectAbortReason.NoTrain || e.AbortReason == FalseAspectAbortReason.Passed || e.AbortReason == FalseAspectAbortReason.Reset);
			if (!risen) { doneSection = w.Section; doneSeed = w.Seed; doneTrain = w.Train; }
			// Kept only while its lights still need redrawing.
			if (e.Redraw) tails.Add(w);
		}

		private void OnShown(Watch w, FalseAspectShown show) {
			var s = SectionOf(w);
			if (s == null) return;
			w.TrueNumber = Number(s, w.TrueIndex);
			// f here is the aspect number of the false class shown.
			int f = Number(s, SignalFalseAspect.IndexForClass(s.Aspects, show.FalseClass));
			Note(w, "shown", ("trueNumber", w.TrueNumber), ("falseNumber", f), ("spells", show.Plan.Spells),
				("falseSeconds", show.Plan.TotalFalseSeconds), ("durationSeconds", show.Plan.DurationSeconds),
				("distance", show.DistanceM), ("speed", show.SpeedMs), ("effect", s.FailureEffect));
			if (!MayReport(s, w)) return;
			w.Reported = true;
			Send(w, new FalseAspectSeenData {
				TrainId = frame.ClientId, SectionIndex = w.Section, Seed = w.Seed, Kind = FalseAspectSeenKind.Shown,
				TrueNumber = w.TrueNumber, FalseNumbers = new[] { f },
				Spells = ToByte(show.Plan.Spells),
				FalseMs = Milliseconds(show.Plan.TotalFalseSeconds),
				DistanceM = (float)show.DistanceM, SpeedMs = (float)show.SpeedMs
			});
		}

		private void OnEnded(Watch w, FalseAspectEnded end) {
			var s = SectionOf(w);
			var f = new List<int>();
			// Classes with no matching aspect give -1 and are dropped.
			if (s != null) foreach (var c in end.FalseClasses) { int n = Number(s, SignalFalseAspect.IndexForClass(s.Aspects, c)); if (n >= 0) f.Add(n); }
			Note(w, "ended", ("reason", end.Reason.ToString()), ("spells", end.Spells),
				("falseSeconds", end.FalseSeconds), ("falseNumbers", string.Join(",", f)), ("showingSeconds", w.Encounter.ShowingSeconds));
			// Ended is sent only after a Shown was reported, and only while the seed matches and
			// reporting is still allowed.
			if (!w.Reported || s == null || s.FalseAspectSeed != w.Seed || !MayReport(s, w)) return;
			Send(w, new FalseAspectSeenData {
				TrainId = frame.ClientId, SectionIndex = w.Section, Seed = w.Seed, Kind = FalseAspectSeenKind.Ended,
				TrueNumber = w.TrueNumber, FalseNumbers = f.ToArray(), Spells = ToByte(end.Spells),
				FalseMs = Milliseconds(end.FalseSeconds), DistanceM = (float)end.DistanceM, SpeedMs = (float)end.SpeedMs
			});
		}

		private bool MayReport(RouteManager2.SignalManager.Section s, Watch w) {
			// A nonzero failure effect is logged as detected and not reported.
			if (s.FailureEffect != 0) {
				Note(w, "unreported", ("why", "detected"));
				return false;
			}
			// Nothing is reported while resetting or when not connected.
			if (quiet || !frame.Connected) {
				Note(w, "unreported", ("why", quiet ? "reset" : "disconnected"));
				return false;
			}
			return true;
		}

		private void Send(Watch w, FalseAspectSeenData report) {
			var h = Report;
			if (h != null) h(report);
			Note(w, "report", ("report", report.Kind.ToString()), ("trainId", report.TrainId),
				("trueNumber", report.TrueNumber), ("falseNumbers", string.Join(",", report.FalseNumbers)),
				("reportSpells", (int)report.Spells), ("falseMs", report.FalseMs));
		}

		private RouteManager2.SignalManager.Section SectionOf(Watch w) {
			var a = frameSections;
			return a != null && w.Section < a.Length ? a[w.Section] : null;
		}

		private void Note(Watch w, string kind, params (string, object)[] more) {
			var h = Trace;
			if (h == null) return;
			// Seven common fields come first, then the caller's extras.
			var o = new (string, object)[7 + more.Length];
			o[0] = ("section", w.Section);
			o[1] = ("seed", (long)w.Seed);
			o[2] = ("ordinal", w.Ordinal);
			o[3] = ("clock", clock);
			o[4] = ("routeTime", frame.RouteTime);
			o[5] = ("sharedClock", frame.SharedClock);
			o[6] = ("flashClock", frame.FlashClock);
			Array.Copy(more, 0, o, 7, more.Length);
			h(kind, o);
		}

		private void Draw(int section, int index, bool redraw) {
			// Merging lets several watches draw the same section in one frame: a set index wins
			// over -1, and Redraw is ORed.
			if (drawing.TryGetValue(section, out var d)) {
				if (index < 0) index = d.Index;
				redraw |= d.Redraw;
			}
			drawing[section] = new Drawing { Index = index, Redraw = redraw };
		}

		private void Apply(RouteManager2.SignalManager.Section[] sections) {
			// Each key was drawn only after its section was found non-null in range, so the lookup
			// needs no check.
			foreach (var kv in drawing) { var s = sections[kv.Key]; s.LocalFalseAspect = kv.Value.Index; s.LocalFalseAspectRedraw = kv.Value.Redraw; }
			stale.Clear();
			foreach (int i in written) if (!drawing.ContainsKey(i)) stale.Add(i);
			foreach (int i in stale) { if (i < sections.Length && sections[i] != null) { sections[i].LocalFalseAspect = -1; sections[i].LocalFalseAspectRedraw = false; } written.Remove(i); }
			foreach (int i in drawing.Keys) written.Add(i);
		}

		private bool SteppedFar(FalseAspectFrame f) {
			if (double.IsNaN(lastFront)) return false;
			double speed = Math.Max(Math.Abs(f.Speed), Math.Abs(lastSpeed));
			// At 20 m/s and a 0.1 s simulated step the limit is 20×0.1×2+10 = 14 m, so a 15 m move
			// counts as a jump.
			return Math.Abs(f.Front - lastFront) > speed * f.DtSimulated * 2 + 10;
		}

		// Index of the first visible section ahead of the front: binary search for the first past it,
		// then forward until one is visible.
		internal static int NextVisible(RouteManager2.SignalManager.Section[] sections, double trackPosition) {
			int lo = 0, hi = sections.Length;
			// Assumes sections are sorted by TrackPosition; a null entry counts as not past the
			// front.
			while (lo < hi) { int m = (lo + hi) >> 1; if (sections[m] != null && sections[m].TrackPosition > trackPosition) hi = m; else lo = m + 1; }
			for (int i = lo; i < sections.Length; i++) if (sections[i] != null && !sections[i].Invisible) return i;
			return -1;
		}

		internal static int PreviousVisible(RouteManager2.SignalManager.Section[] sections, int index) {
			for (int i = index - 1; i >= 0; i--) if (sections[i] != null && !sections[i].Invisible) return i;
			return -1;
		}

		private static int Number(RouteManager2.SignalManager.Section s, int index) {
			return s != null && s.Aspects != null && index >= 0 && index < s.Aspects.Length ? s.Aspects[index].Number : -1;
		}

		private static byte ToByte(int value) {
			// 300 becomes 255; -1 becomes 0.
			return (byte)Math.Max(0, Math.Min(255, value));
		}

		private static int Milliseconds(double seconds) {
			// Clamped before multiplying so the int cannot overflow; 0.0016 s gives 2 ms.
			return (int)Math.Round(Math.Max(0, Math.Min(seconds, int.MaxValue / 1000.0)) * 1000);
		}

		/// <summary>
		/// One section's aspect index for this frame, -1 meaning no false aspect, and whether it
		/// needs redrawing.
		/// </summary>
		private struct Drawing {
			internal int Index;
			internal bool Redraw;
		}
	}
}
