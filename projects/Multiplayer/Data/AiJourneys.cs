using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Multiplayer.Data
{
	/// <summary>
	/// A running train's own journey: the stops and passes it is to make, starting on a given rail and
	/// changing track only through a named connection.
	/// These are the rules for validating a journey, following a train's progress along it, and
	/// describing it.
	/// </summary>
	public static class AiJourneys
	{
		/// <summary>The most stops a journey can make, and so the most that is ever saved with one.</summary>
		public const int MaximumSteps = 64;
		/// <summary>
		/// The most stops a journey's record can arrive with. This is a transport bound rather than the
		/// journey's own size; MaximumSteps is what a file may legitimately carry.
		/// </summary>
		public const int MaximumStepsOnTheWire = 1024;
		/// <summary>The longest a train may be held at a stop by its journey.</summary>
		public const double MaximumDwellSeconds = 600;
		/// <summary>The most a stop's label — a station's name — can be.</summary>
		public const int MaximumLabelLength = 60;
		/// <summary>The most a TFO's name can be.</summary>
		public const int MaximumNameLength = 60;
		/// <summary>The most a TFO's id can be.</summary>
		public const int MaximumTfoIdLength = 16;
		/// <summary>How far a journey's stops must be apart along its track, so that reaching one is unambiguous.</summary>
		public const double MinimumStepSpacing = 1;
		/// <summary>How far beyond a stop's station the train is aimed, so it is driven to a stop there.</summary>
		public const double StopAimBeyond = 1;
		/// <summary>How far a station's stopping spots may stray from it and still be that station.</summary>
		public const double StationMargin = 5;
		/// <summary>How slowly the train is approaching, in km/h, well short of where it must stop.</summary>
		public const double DrawingUpSpeed = 2;

		/// <summary>The most protection triggers a file or a wire may carry.</summary>
		public const int MaximumProtections = 8;

		/// <summary>The most AI commands a file or a wire may carry.</summary>
		public const int MaximumActions = 512;

		/// <summary>Whether a train is carrying an unfinished journey right now.</summary>
		public static bool IsRunning(AiOrdersData orders)
		{
			return HasSteps(orders == null ? null : orders.Journey) && orders.JourneyStepsDone < orders.Journey.Steps.Count;
		}

		/// <summary>Whether a train has finished its journey and is standing where it ends.</summary>
		public static bool IsFinished(AiOrdersData orders)
		{
			return HasSteps(orders == null ? null : orders.Journey) && orders.JourneyStepsDone >= orders.Journey.Steps.Count;
		}

		/// <summary>Whether a finished journey is one the train deletes itself at the end of.</summary>
		public static bool EndsInDisposal(AiOrdersData orders)
		{
			return IsFinished(orders) && orders.Journey.End == AiJourneyEnd.Dispose;
		}

		/// <summary>Whether a journey names any stops at all.</summary>
		public static bool HasSteps(AiJourneyData journey)
		{
			return journey != null && journey.Steps != null && journey.Steps.Count != 0;
		}

		/// <summary>The stop a train in the middle of its journey is driving towards, or null.</summary>
		public static AiJourneyStepData Current(AiOrdersData orders)
		{
			if (!IsRunning(orders))
			{
				return null;
			}
			return orders.Journey.Steps[Math.Max(0, orders.JourneyStepsDone)];
		}

		/// <summary>What a train's journey is doing, for its status line.</summary>
		public static string Progress(AiOrdersData orders)
		{
			if (!HasSteps(orders == null ? null : orders.Journey))
			{
				return "no journey";
			}
			int count = orders.Journey.Steps.Count;
			if (orders.JourneyStepsDone >= count)
			{
				return "complete";
			}
			int next = Math.Max(0, orders.JourneyStepsDone);
			string label = orders.Journey.Steps[next] == null ? null : orders.Journey.Steps[next].Label;
			return "step " + (next + 1).ToString(CultureInfo.InvariantCulture) + " of " + count.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(label) ? string.Empty : " — " + label);
		}

		/// <summary>What a step is called: its label (a station's name) when it has one, failing that its place.</summary>
		public static string Name(AiJourneyStepData step)
		{
			if (step == null)
			{
				return "the step";
			}
			if (!string.IsNullOrEmpty(step.Label))
			{
				return step.Label;
			}
			return Metres(step.Position);
		}

		/// <summary>What a journey says its train will do, for the adjustment window.</summary>
		public static string Describe(AiJourneyData journey)
		{
			if (journey == null)
			{
				return "no journey";
			}
			int count = journey.Steps == null ? 0 : journey.Steps.Count;
			return "TFO " + (string.IsNullOrEmpty(journey.TfoId) ? "?" : journey.TfoId) + (string.IsNullOrEmpty(journey.Name) ? string.Empty : " '" + journey.Name + "'") + ", Track " + journey.RailIndex.ToString(CultureInfo.InvariantCulture) + (journey.RunsDown ? " down" : " up") + ", " + count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " step" : " steps") + (count == 0 ? string.Empty : journey.End == AiJourneyEnd.Dispose ? ", then disposed of" : ", then holding for a dispatcher");
		}

		/// <summary>
		/// Why a journey cannot be used as a train's instructions, or null when it is usable.
		/// </summary>
		public static string Refusal(AiJourneyData journey)
		{
			return Refusal(journey, false);
		}

		/// <summary>
		/// Refusal() for a journey that may be a track's own standard path rather than one a dispatcher gave.
		/// </summary>
		/// <remarks>
		/// A standard path whose last step is on Track 0 need not end with a stop; every other journey
		/// must end with one.
		/// </remarks>
		public static string Refusal(AiJourneyData journey, bool standardPath)
		{
			if (journey == null)
			{
				return "No journey was given.";
			}
			if (journey.TfoId == null || journey.TfoId.Length == 0 || journey.TfoId.Length > MaximumTfoIdLength)
			{
				return "The journey does not say which TFO it is.";
			}
			if ((journey.Name == null ? string.Empty : journey.Name).Length > MaximumNameLength)
			{
				return "A TFO's name can be at most " + MaximumNameLength.ToString() + " characters.";
			}
			if (journey.RailIndex < 0)
			{
				return "That is not a track a train can run on.";
			}
			if (journey.RunsDown && journey.RailIndex == 0)
			{
				return "A TFO on Track 0 runs up the line: Track 0's signals protect only trains running towards higher positions.";
			}
			if (!Enum.IsDefined(typeof(AiJourneyEnd), journey.End))
			{
				return "That is not something a train can do at the end of its journey.";
			}
			List<AiJourneyStepData> steps = journey.Steps;
			if (steps == null || steps.Count == 0)
			{
				return "A journey needs at least one step.";
			}
			if (steps.Count > MaximumSteps)
			{
				return "A journey can have at most " + MaximumSteps.ToString() + " steps.";
			}
			for (int i = 0; i < steps.Count; i++)
			{
				AiJourneyStepData step = steps[i];
				string reference = "Step " + (i + 1).ToString(CultureInfo.InvariantCulture);
				if (step == null)
				{
					return reference + " is missing.";
				}
				if (!SpawnRules.IsFinite(step.Position) || step.Position < 0)
				{
					return reference + " is not at a track position.";
				}
				if (step.RailIndex < 0)
				{
					return reference + " is not on a track a train can run on.";
				}
				// The track the step before it stopped the train on, or the journey's own at the first step.
				int before = i == 0 ? journey.RailIndex : steps[i - 1] == null ? journey.RailIndex : steps[i - 1].RailIndex;
				if ((step.ConnectionId == null ? string.Empty : step.ConnectionId).Length > 160)
				{
					return reference + " names a connection the layout cannot have.";
				}
				if (step.RailIndex != before && string.IsNullOrEmpty(step.ConnectionId))
				{
					return reference + " is on Track " + step.RailIndex.ToString(CultureInfo.InvariantCulture) + " and the step before it on Track " + before.ToString(CultureInfo.InvariantCulture) + ": a journey changes track only through a confirmed connection, and none is given.";
				}
				if (step.RailIndex == before && !string.IsNullOrEmpty(step.ConnectionId))
				{
					return reference + " is on the same track as the step before it, and so takes no connection.";
				}
				if (journey.RunsDown && step.RailIndex == 0)
				{
					return reference + " is on Track 0, and the train runs down the line: Track 0's signals protect only trains running towards higher positions.";
				}
				if (!Enum.IsDefined(typeof(AiJourneyStepKind), step.Kind))
				{
					return reference + " is neither a stop nor a pass.";
				}
				if (!Enum.IsDefined(typeof(AiJourneyDoors), step.Doors))
				{
					return reference + "'s doors are not left, right, both or none.";
				}
				if (!(step.MaxSpeedKph >= 0) || step.MaxSpeedKph > 300)
				{
					return reference + "'s speed must be between 1 and " + 300.0.ToString("0", CultureInfo.InvariantCulture) + " km/h, or none.";
				}
				if (step.Kind == AiJourneyStepKind.Stop)
				{
					if (!(step.DwellSeconds >= 0) || step.DwellSeconds > MaximumDwellSeconds)
					{
						return reference + "'s dwell must be between 0 and " + MaximumDwellSeconds.ToString("0", CultureInfo.InvariantCulture) + " seconds.";
					}
				}
				if ((step.Label == null ? string.Empty : step.Label).Length > MaximumLabelLength)
				{
					return reference + "'s label can be at most " + MaximumLabelLength.ToString() + " characters.";
				}
				if (i > 0 && Ahead(steps[i - 1].Position, step.Position, journey.RunsDown) < MinimumStepSpacing)
				{
					return reference + " is not beyond step " + i.ToString(CultureInfo.InvariantCulture) + " the way the train runs (" + (journey.RunsDown ? "down the line, towards lower positions" : "up the line, towards higher positions") + ").";
				}
			}
			if (steps[steps.Count - 1].Kind != AiJourneyStepKind.Stop && !(standardPath && steps[steps.Count - 1].RailIndex == 0))
			{
				return standardPath ? "A track path that ends off Track 0 ends with a stop: the train holds there until a dispatcher instructs it." : "The last step must be a stop: the journey ends with the train standing there.";
			}
			return ProtectionRefusal(journey) ?? ActionRefusal(journey);
		}

		/// <summary>
		/// Why a journey's first step is not ahead of the place the train starts at, or null when it is,
		/// or for an empty journey.
		/// </summary>
		public static string StartRefusal(AiJourneyData journey, double start)
		{
			if (!HasSteps(journey))
			{
				return null;
			}
			if (!SpawnRules.IsFinite(start))
			{
				return "The journey's start is not a track position.";
			}
			if (!(Ahead(start, journey.Steps[0].Position, journey.RunsDown) >= MinimumStepSpacing))
			{
				return "The first step is not ahead of the start the way the train runs.";
			}
			return null;
		}

		/// <summary>How far one position is ahead of another the way the train runs; negative when it is behind.</summary>
		public static double Ahead(double from, double position, bool runsDown)
		{
			return runsDown ? from - position : position - from;
		}

		/// <summary>
		/// Where a stop's driver is aimed: StopAimBeyond past the stop's position the way the train runs.
		/// </summary>
		public static double StopAim(AiJourneyStepData step, bool runsDown)
		{
			return runsDown ? step.Position - StopAimBeyond : step.Position + StopAimBeyond;
		}

		/// <summary>
		/// Whether no stop still to be made lies within the stretch from <paramref name="lower"/> to
		/// <paramref name="upper"/>, give or take StationMargin. <paramref name="skippedStep"/> is a stop
		/// a dispatcher has instructed the train past, which is not one still to be made.
		/// </summary>
		public static bool PassesStation(AiOrdersData orders, double lower, double upper, int skippedStep = -1)
		{
			if (!IsRunning(orders) || !SpawnRules.IsFinite(lower) || !SpawnRules.IsFinite(upper))
			{
				return false;
			}
			for (int i = Math.Max(0, orders.JourneyStepsDone); i < orders.Journey.Steps.Count; i++)
			{
				AiJourneyStepData step = orders.Journey.Steps[i];
				if (step != null && step.Kind == AiJourneyStepKind.Stop && i != skippedStep
					&& step.Position >= Math.Min(lower, upper) - AiJourneys.StationMargin && step.Position <= Math.Max(lower, upper) + AiJourneys.StationMargin)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Which station a train should be recorded as calling at when it is given a journey, or -1 when
		/// none: only on the signalling rail, and only when the stop was made or the train was given the
		/// journey while driven and is moving no faster than DrawingUpSpeed.
		/// </summary>
		public static int CalledWhenGiven(int trainStation, bool stopMade, bool onSignallingRail, double speed, bool givenWhileDriven)
		{
			if (trainStation < 0 || !onSignallingRail)
			{
				return -1;
			}
			if (stopMade)
			{
				return trainStation;
			}
			return givenWhileDriven && Math.Abs(speed) <= DrawingUpSpeed ? trainStation : -1;
		}

		/// <summary>Which side a train's doors open on for one set of doors, with the train running with or against its track.</summary>
		public static void CarSides(AiJourneyDoors doors, bool runsDown, out bool left, out bool right)
		{
			bool onTheLow = doors == AiJourneyDoors.Left || doors == AiJourneyDoors.Both;
			bool onTheHigh = doors == AiJourneyDoors.Right || doors == AiJourneyDoors.Both;
			left = runsDown ? onTheHigh : onTheLow;
			right = runsDown ? onTheLow : onTheHigh;
		}

		/// <summary>Whether a train is standing at a stop, dwelling or making ready to leave.</summary>
		public static bool StandsAtStop(AiJourneyPhase phase)
		{
			return phase == AiJourneyPhase.Dwelling || phase == AiJourneyPhase.ClosingDoors || phase == AiJourneyPhase.WaitingForDeparture;
		}

		/// <summary>
		/// Which step of a journey a train counts as standing at, or -1 when it is not standing at one.
		/// A Finished train stands at the last step.
		/// </summary>
		public static int StandStep(AiJourneyPhase phase, int stepsDone, int stepCount)
		{
			if (stepCount <= 0 || stepsDone < 0)
			{
				return -1;
			}
			if (StandsAtStop(phase))
			{
				return stepsDone >= stepCount ? -1 : stepsDone;
			}
			if (phase != AiJourneyPhase.Finished || stepsDone < stepCount)
			{
				return -1;
			}
			return stepCount - 1;
		}

		/// <summary>
		/// The key a train standing at a journey step derives from: -2 less the step, or -1 for no step.
		/// </summary>
		public static int StandKey(int step)
		{
			if (step < 0)
			{
				return -1;
			}
			return -2 - step;
		}

		/// <summary>How many seconds past its stop's dwell a train that has been at a stop since arrivedUnixMs is, or zero when nothing is to be carried over.</summary>
		public static double SecondsPastDwell(long arrivedUnixMs, double dwellSeconds, long nowUnixMs)
		{
			if (arrivedUnixMs <= 0)
			{
				return 0;
			}
			double dueUnixMs = arrivedUnixMs + Math.Max(0, dwellSeconds) * 1000;
			return Math.Max(0, (nowUnixMs - dueUnixMs) / 1000);
		}

		/// <summary>A stretch of line a train is to keep within a speed on its way to the next step.</summary>
		public struct SpeedStretch
		{
			/// <summary>The step the stretch runs from.</summary>
			public int Step;
			public double From;
			public double To;
			public double Kph;
		}

		/// <summary>
		/// Every stretch of line a journey asks to be taken no faster than: a step's limit runs from its
		/// own position to the next step's, starting from the step before <paramref name="stepsDone"/>.
		/// </summary>
		public static List<SpeedStretch> SpeedStretches(AiJourneyData journey, int stepsDone)
		{
			List<SpeedStretch> stretches = new List<SpeedStretch>();
			if (!HasSteps(journey))
			{
				return stretches;
			}
			for (int step = Math.Max(0, stepsDone - 1); step + 1 < journey.Steps.Count; step++)
			{
				AiJourneyStepData stop = journey.Steps[step];
				AiJourneyStepData next = journey.Steps[step + 1];
				if (stop == null || next == null || !(stop.MaxSpeedKph > 0))
				{
					continue;
				}
				stretches.Add(new SpeedStretch
				{
					Step = step,
					From = Math.Min(stop.Position, next.Position),
					To = Math.Max(stop.Position, next.Position),
					Kph = stop.MaxSpeedKph
				});
			}
			return stretches;
		}

		/// <summary>
		/// Records one reported status in the journey's own record: the step the game reports, and —
		/// while that is the record's own step — the phase and arrival time for it.
		/// Returns whether anything in the record changed.
		/// </summary>
		public static bool Record(AiOrdersData orders, AiStatusData status)
		{
			AiJourneyData active = AiPaths.Active(orders);
			if (orders == null || status == null || !HasSteps(active))
			{
				return false;
			}
			// A report taken against a different journey may not write into this one.
			if (!string.IsNullOrEmpty(status.JourneyKey) && status.JourneyKey != Key(active))
			{
				return false;
			}
			// The record only ever moves forward: a step once reached stays reached.
			int done = Math.Min(active.Steps.Count, Math.Max(orders.JourneyStepsDone, status.JourneyStepsDone));
			bool changed = false;
			if (done != orders.JourneyStepsDone)
			{
				orders.JourneyStepsDone = done;
				orders.JourneyPhase = AiJourneyPhase.None;
				orders.JourneyArrivedUnixMs = 0;
				changed = true;
			}
			// A phase is only ever believed for the step the record is already on.
			if (status.JourneyStepsDone == done && status.JourneyPhase != AiJourneyPhase.None
				&& (status.JourneyPhase != orders.JourneyPhase || status.JourneyArrivedUnixMs != orders.JourneyArrivedUnixMs))
			{
				orders.JourneyPhase = status.JourneyPhase;
				orders.JourneyArrivedUnixMs = status.JourneyArrivedUnixMs;
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// The index of the next stop the train may be passed over, never the last step. The stop the
		/// train is at counts only while it is not yet standing there. Returns -1 when there is nothing
		/// to skip.
		/// </summary>
		public static int StopToSkip(AiJourneyData journey, int stepsDone, AiJourneyPhase phase)
		{
			if (!HasSteps(journey))
			{
				return -1;
			}
			int count = journey.Steps.Count;
			int first = Math.Max(0, stepsDone);
			for (int step = first; step < count - 1; step++)
			{
				AiJourneyStepData candidate = journey.Steps[step];
				if (candidate != null && candidate.Kind == AiJourneyStepKind.Stop && (step != first || phase == AiJourneyPhase.None || phase == AiJourneyPhase.Running))
				{
					return step;
				}
			}
			return -1;
		}

		/// <summary>
		/// Why a train may not be told to skip the stop at <paramref name="step"/> right now, or null
		/// when it may: only the step the train is on may be skipped.
		/// </summary>
		public static string SkipRefusal(AiOrdersData orders, int step)
		{
			if (!HasSteps(orders == null ? null : orders.Journey))
			{
				return "The train has no journey.";
			}
			if (orders.JourneyStepsDone >= orders.Journey.Steps.Count)
			{
				return "The train has finished its journey: there is no step left to skip.";
			}
			if (step != orders.JourneyStepsDone)
			{
				return (step < orders.JourneyStepsDone ? "Step " + (step + 1).ToString(CultureInfo.InvariantCulture) + " is already done: the train is on " + Progress(orders) + "." : "The train is on " + Progress(orders) + ", not step " + (step + 1).ToString(CultureInfo.InvariantCulture) + ".");
			}
			return null;
		}

		/// <summary>
		/// Why a journey may not be given to a train's orders right now, or null when it may: the train
		/// must already carry a journey, and a TFO id given must match its own.
		/// </summary>
		public static string SetRefusal(AiOrdersData orders, AiJourneyData journey)
		{
			if ((orders == null ? null : orders.Journey) == null)
			{
				return "Only a TFO can be given a route: this train has no journey on its orders.";
			}
			if (journey == null)
			{
				return "No journey was given.";
			}
			if (!string.IsNullOrEmpty(journey.TfoId) && !string.IsNullOrEmpty(orders.Journey.TfoId) && journey.TfoId != orders.Journey.TfoId)
			{
				return "That route is for TFO " + journey.TfoId + ", and this train is TFO " + orders.Journey.TfoId + ".";
			}
			return null;
		}

		/// <summary>Why a train's journey may not be cleared right now, or null when it may.</summary>
		public static string ClearRefusal(AiOrdersData orders)
		{
			if (!HasSteps(orders == null ? null : orders.Journey))
			{
				return "The train has no journey to clear.";
			}
			return null;
		}

		/// <summary>
		/// The rail a journey's train is on while it makes the step at <paramref name="index"/> — the rail
		/// the step before it stopped it on, or the journey's own rail for the first step.
		/// </summary>
		public static int RailBefore(AiJourneyData journey, int index)
		{
			if (journey == null || journey.Steps == null || index <= 0 || index > journey.Steps.Count)
			{
				return journey == null ? 0 : journey.RailIndex;
			}
			AiJourneyStepData before = journey.Steps[index - 1];
			return before == null ? journey.RailIndex : before.RailIndex;
		}

		/// <summary>Whether a journey changes track anywhere among its steps.</summary>
		public static bool ChangesTrack(AiJourneyData journey)
		{
			if (!HasSteps(journey))
			{
				return false;
			}
			for (int i = 0; i < journey.Steps.Count; i++)
			{
				if (journey.Steps[i] != null && journey.Steps[i].RailIndex != AiJourneys.RailBefore(journey, i))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Why a journey's change of track is not one it has confirmed, or null when every change is
		/// reached through a usable connection the layout defines for it.
		/// </summary>
		public static string PathRefusal(AiJourneyData journey, double start, IEnumerable<TrackConnectionData> connections)
		{
			if (!HasSteps(journey))
			{
				return null;
			}
			for (int i = 0; i < journey.Steps.Count; i++)
			{
				AiJourneyStepData step = journey.Steps[i];
				if (step == null)
				{
					continue;
				}
				int before = RailBefore(journey, i);
				if (step.RailIndex == before)
				{
					continue;
				}
				string reference = "Step " + (i + 1).ToString(CultureInfo.InvariantCulture);
				TrackConnectionData connection = TrackConnections.Find(connections, step.ConnectionId);
				if (connection == null)
				{
					return reference + " is reached through connection '" + step.ConnectionId + "', which is not confirmed in the route's track layout.";
				}
				string refusal = TrackConnections.Refusal(connection);
				if (refusal != null)
				{
					return reference + ": " + TrackConnections.NameOf(connection) + " cannot be used: " + refusal;
				}
				string sense = TrackConnections.UseRefusal(connection, before, step.RailIndex, journey.RunsDown);
				if (sense != null)
				{
					return reference + ": " + sense;
				}
				double entry = journey.RunsDown ? TrackConnections.High(connection) : TrackConnections.Low(connection);
				double arrival = journey.RunsDown ? TrackConnections.Low(connection) : TrackConnections.High(connection);
				double behind = i == 0 ? start : journey.Steps[i - 1] == null ? double.NaN : journey.Steps[i - 1].Position;
				if (SpawnRules.IsFinite(behind) && Ahead(behind, entry, journey.RunsDown) < 0)
				{
					return reference + ": " + TrackConnections.NameOf(connection) + " begins behind " + (i == 0 ? "the start" : "step " + i.ToString(CultureInfo.InvariantCulture)) + " the way the train runs.";
				}
				if (Ahead(arrival, step.Position, journey.RunsDown) < 0)
				{
					return reference + " is not beyond " + TrackConnections.NameOf(connection) + ", which takes the train onto its track.";
				}
			}
			return null;
		}

		/// <summary>
		/// The crossings of a journey's changes of track, in the order the train takes them.
		/// <paramref name="unresolved"/> is the index of the first change of track no usable connection
		/// covers, or -1, with <paramref name="why"/> saying why.
		/// </summary>
		public static RailPath Path(AiJourneyData journey, IEnumerable<TrackConnectionData> connections, out int unresolved, out string why)
		{
			unresolved = -1;
			why = null;
			List<RailPath.Crossing> crossings = new List<RailPath.Crossing>();
			if (!HasSteps(journey))
			{
				return new RailPath(crossings);
			}
			for (int i = 0; i < journey.Steps.Count; i++)
			{
				AiJourneyStepData step = journey.Steps[i];
				if (step == null)
				{
					continue;
				}
				int before = RailBefore(journey, i);
				if (step.RailIndex == before)
				{
					continue;
				}
				TrackConnectionData connection = TrackConnections.Find(connections, step.ConnectionId);
				string refusal = connection == null ? "connection '" + step.ConnectionId + "' is not confirmed in the route's track layout" : TrackConnections.Refusal(connection) ?? TrackConnections.UseRefusal(connection, before, step.RailIndex, journey.RunsDown);
				if (refusal != null)
				{
					unresolved = i;
					why = refusal;
					break;
				}
				crossings.Add(RailPath.Of(connection));
			}
			return new RailPath(crossings);
		}

		/// <summary>
		/// The crossings of the journey's changes of track before step <paramref name="index"/>. A change
		/// of track whose connection is not found contributes nothing here.
		/// </summary>
		public static RailPath PathBefore(AiJourneyData journey, IEnumerable<TrackConnectionData> connections, int index)
		{
			List<RailPath.Crossing> crossings = new List<RailPath.Crossing>();
			if (!HasSteps(journey))
			{
				return new RailPath(crossings);
			}
			for (int i = 0; i < journey.Steps.Count && i < index; i++)
			{
				AiJourneyStepData step = journey.Steps[i];
				if (step != null && step.RailIndex != RailBefore(journey, i))
				{
					TrackConnectionData connection = TrackConnections.Find(connections, step.ConnectionId);
					if (connection != null)
					{
						crossings.Add(RailPath.Of(connection));
					}
				}
			}
			return new RailPath(crossings);
		}

		/// <summary>
		/// The first step whose change of track runs over track the game's route does not lay, with why,
		/// or -1, where <paramref name="laid"/> is asked "is Track <c>rail</c> laid at <c>position</c> in
		/// this route?". A change of track whose connection is unusable ends the search with -1.
		/// </summary>
		public static int UnlaidStep(AiJourneyData journey, IEnumerable<TrackConnectionData> connections, Func<int, double, bool> laid, out string why)
		{
			why = null;
			if (!HasSteps(journey) || laid == null)
			{
				return -1;
			}
			bool runsDown = journey.RunsDown;
			for (int i = 0; i < journey.Steps.Count; i++)
			{
				AiJourneyStepData step = journey.Steps[i];
				if (step == null)
				{
					continue;
				}
				int before = RailBefore(journey, i);
				if (step.RailIndex == before)
				{
					continue;
				}
				TrackConnectionData connection = TrackConnections.Find(connections, step.ConnectionId);
				if (connection == null || TrackConnections.Refusal(connection) != null || TrackConnections.UseRefusal(connection, before, step.RailIndex, runsDown) != null)
				{
					return -1;
				}
				double leaving = TrackConnections.Low(connection);
				double arriving = TrackConnections.High(connection);
				double taken = runsDown ? leaving : arriving;
				int middle = TrackConnections.MiddleRail(connection);
				if (middle >= 0 && middle != before && middle != step.RailIndex && !laid.Invoke(middle, 0.5 * (leaving + arriving)))
				{
					why = TrackConnections.NameOf(connection) + " runs on Track " + middle.ToString(CultureInfo.InvariantCulture) + " between its ends, which this game's route does not lay at " + TrackConnections.Metres(0.5 * (leaving + arriving));
					return i;
				}
				double awayIndex = runsDown ? taken - 1 : taken + 1;
				foreach (double away in new double[]{ awayIndex, step.Position })
				{
					if (!SpawnRules.IsFinite(away))
					{
						continue;
					}
					if (!laid.Invoke(step.RailIndex, away))
					{
						why = "Track " + step.RailIndex.ToString(CultureInfo.InvariantCulture) + ", which " + TrackConnections.NameOf(connection) + " takes the train onto, is not laid at " + TrackConnections.Metres(away) + " in this game's route";
						return i;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// One connection id per step, in step order, with an absent id carried as the empty string,
		/// so that the wire can always read an exact number of them back.
		/// </summary>
		public static List<string> ConnectionIds(AiJourneyData journey)
		{
			List<string> ids = new List<string>();
			if (journey != null && journey.Steps != null)
			{
				foreach (AiJourneyStepData step in journey.Steps)
				{
					ids.Add(step == null ? string.Empty : step.ConnectionId ?? string.Empty);
				}
			}
			return ids;
		}

		/// <summary>
		/// Restores the ids ConnectionIds() wrote, one per step. True when there are none; false when
		/// their number does not match the journey's steps.
		/// </summary>
		public static bool TakeConnectionIds(AiJourneyData journey, List<string> ids)
		{
			if (ids == null || ids.Count == 0)
			{
				return true;
			}
			if (journey == null || journey.Steps == null || ids.Count != journey.Steps.Count)
			{
				return false;
			}
			for (int i = 0; i < ids.Count; i++)
			{
				if (journey.Steps[i] != null)
				{
					journey.Steps[i].ConnectionId = ids[i] ?? string.Empty;
				}
			}
			return true;
		}

		/// <summary>Why a journey's protection triggers cannot be given to a train's orders, or null when they may.</summary>
		public static string ProtectionRefusal(AiJourneyData journey)
		{
			List<AiJourneyProtectionData> triggers = journey == null ? null : journey.Protections;
			if (triggers == null || triggers.Count == 0)
			{
				return null;
			}
			if (triggers.Count > MaximumProtections)
			{
				return "A journey can have at most " + MaximumProtections.ToString() + " protection triggers.";
			}
			for (int i = 0; i < triggers.Count; i++)
			{
				AiJourneyProtectionData trigger = triggers[i];
				string reference = "Protection trigger " + (i + 1).ToString(CultureInfo.InvariantCulture);
				if (trigger == null)
				{
					return reference + " is missing.";
				}
				if ((trigger.Label == null ? string.Empty : trigger.Label).Length > MaximumLabelLength)
				{
					return reference + "'s label can be at most " + MaximumLabelLength.ToString() + " characters.";
				}
				if (!SpawnRules.IsFinite(trigger.TriggerPosition) || trigger.TriggerPosition < 0)
				{
					return reference + " is not at a track position.";
				}
				if (!SpawnRules.IsFinite(trigger.ReleasePosition) || trigger.ReleasePosition < 0)
				{
					return reference + "'s release point is not a track position.";
				}
				if (Ahead(trigger.TriggerPosition, trigger.ReleasePosition, journey.RunsDown) < MinimumStepSpacing)
				{
					return reference + "'s release point is not beyond its trigger the way the train runs.";
				}
				if (trigger.Signals == null || trigger.Signals.Count == 0)
				{
					return reference + " holds no signal.";
				}
				if (trigger.Signals.Count > AiJourneys.MaximumTfoIdLength)
				{
					return reference + " can hold at most " + MaximumTfoIdLength.ToString() + " signals.";
				}
				bool restricts = false;
				foreach (ProtectionSignalData signal in trigger.Signals)
				{
					if (signal == null || signal.Section < 0 || !SpawnRules.IsFinite(signal.Position) || signal.Position < 0)
					{
						return reference + " names a signal the route does not have.";
					}
					if (!Enum.IsDefined(typeof(ProtectionAspect), signal.Aspect))
					{
						return reference + " holds a signal at no aspect it can show.";
					}
					if (signal.Extended && signal.Aspect != ProtectionAspect.Red)
					{
						return reference + ": only a red can be an Extended Red.";
					}
					restricts |= signal.Aspect == ProtectionAspect.Red;
				}
				if (!restricts)
				{
					return reference + " holds no signal at red, and so stops nobody.";
				}
				CrossoverReservationRequestData request = ProtectionRequest(journey, trigger, -1);
				if (request.AreaFront - request.AreaRear > 3000)
				{
					return reference + " covers more than " + 3000.0.ToString("0", CultureInfo.InvariantCulture) + " m of Track 0.";
				}
			}
			return null;
		}

		/// <summary>A protection's own key for the network: "protect" and its id.</summary>
		public static string ProtectionKey(AiJourneyProtectionData p)
		{
			return "protect" + (p == null ? 0 : p.Id).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The request a protection trigger makes of the network: one area claimant whose area spans its
		/// signals and its trigger and release points.
		/// </summary>
		public static CrossoverReservationRequestData ProtectionRequest(AiJourneyData journey, AiJourneyProtectionData p, int trainId)
		{
			double rear = double.PositiveInfinity;
			double front = double.NegativeInfinity;
			List<ProtectionSignalData> signals = new List<ProtectionSignalData>();
			if (p != null && p.Signals != null)
			{
				foreach (ProtectionSignalData s in p.Signals)
				{
					if (s == null)
					{
						continue;
					}
					ProtectionSignalData signal = s.Copy();
					signal.Role = ProtectionRole.Custom;
					signals.Add(signal);
					rear = Math.Min(rear, s.Position);
					front = Math.Max(front, s.Position);
				}
			}
			if (p != null)
			{
				foreach (double end in new double[]{ p.TriggerPosition, p.ReleasePosition })
				{
					if (SpawnRules.IsFinite(end))
					{
						rear = Math.Min(rear, end);
						front = Math.Max(front, end);
					}
				}
			}
			return new CrossoverReservationRequestData
			{
				Action = CrossoverReservationAction.Request,
				TrainId = trainId,
				Kind = CrossoverReservationKind.Custom,
				ConnectionId = AiJourneys.ProtectionKey(p),
				Name = string.IsNullOrEmpty(p == null ? null : p.Label) ? "Protection at " + Metres(p == null ? double.NaN : p.TriggerPosition) : p.Label,
				AreaRear = rear,
				AreaFront = front,
				Fouling = p == null ? double.NaN : p.TriggerPosition,
				ReleasePosition = p == null ? double.NaN : p.ReleasePosition,
				RunsDown = journey != null && journey.RunsDown,
				Signals = signals
			};
		}

		/// <summary>When a command put on a train at a journey step takes effect, or null when a step may not carry it.</summary>
		public static AiJourneyActionWhen? ActionWhen(AiCommandKind kind)
		{
			switch (kind)
			{
				case AiCommandKind.SetSpeedControl:
				case AiCommandKind.HoldAtLocation:
				case AiCommandKind.SkipNextStop:
				case AiCommandKind.SetHornEvent:
				case AiCommandKind.SetHoldDoorsOpen:
				case AiCommandKind.SetDoorReopenThreshold:
				case AiCommandKind.SetWorkZoneInstruction:
				case AiCommandKind.SetDwellTime:
					return AiJourneyActionWhen.Pass;
				case AiCommandKind.ResumeTimetable:
					return AiJourneyActionWhen.Reach;
				case AiCommandKind.AnswerAiRequest:
					return AiJourneyActionWhen.SignalFault;
				default:
					return null;
			}
		}

		/// <summary>Why a journey's AI commands cannot be given to a train's orders, or null when they may.</summary>
		public static string ActionRefusal(AiJourneyData journey)
		{
			List<AiJourneyActionData> actions = journey == null ? null : journey.Actions;
			if (actions == null || actions.Count == 0)
			{
				return null;
			}
			if (actions.Count > MaximumActions)
			{
				return "A journey can carry at most " + MaximumActions.ToString() + " AI commands.";
			}
			int steps = journey.Steps == null ? 0 : journey.Steps.Count;
			for (int i = 0; i < actions.Count; i++)
			{
				AiJourneyActionData action = actions[i];
				string reference = "AI command " + (i + 1).ToString(CultureInfo.InvariantCulture);
				if (action == null || action.Command == null)
				{
					return reference + " is missing.";
				}
				if (action.Step < 0 || action.Step >= steps)
				{
					return reference + " is on a step the journey does not have.";
				}
				AiJourneyActionWhen? fixedWhen = ActionWhen(action.Command.Kind);
				if (fixedWhen == null)
				{
					return reference + " (" + action.Command.Kind.ToString() + ") is not one a journey step may carry.";
				}
				if (fixedWhen.Value != action.When)
				{
					return reference + " (" + action.Command.Kind.ToString() + ") is put on the train at " + fixedWhen.Value.ToString() + ", not at " + action.When.ToString() + ".";
				}
				if (action.Command.Kind == AiCommandKind.SetWorkZoneInstruction && action.Command.WorkZoneInstruction == AiWorkZoneInstruction.Bypass)
				{
					return reference + ": a journey never bypasses a work zone; that is a dispatcher's to confirm by name.";
				}
				// A journey's signal fault answer is limited to Proceed at Restricted Speed, Hold, or Safety Stop.
				if (action.Command.Kind == AiCommandKind.AnswerAiRequest && action.Command.Instruction != AiRequestInstruction.SignalProceedRestricted && action.Command.Instruction != AiRequestInstruction.SignalHold && action.Command.Instruction != AiRequestInstruction.SignalSafetyStop)
				{
					return reference + ": a journey's signal fault answer is Proceed at Restricted Speed, Hold, or Safety Stop.";
				}
			}
			return null;
		}

		/// <summary>
		/// The actions a train raises getting from <paramref name="doneBefore"/> steps to
		/// <paramref name="doneNow"/>: a Reach action of each step it has just made, unless that step is
		/// among <paramref name="skipped"/>, and a Pass action of each step it is now on, never at the
		/// journey's own end.
		/// </summary>
		public static List<AiJourneyActionData> ActionsDue(AiJourneyData journey, int doneBefore, int doneNow, ICollection<int> skipped)
		{
			List<AiJourneyActionData> due = new List<AiJourneyActionData>();
			if (!HasSteps(journey) || journey.Actions == null || journey.Actions.Count == 0)
			{
				return due;
			}
			int count = journey.Steps.Count;
			int firstNew = Math.Max(0, doneBefore + 1);
			int lastNew = Math.Min(doneNow, count);
			for (int step = firstNew; step <= lastNew; step++)
			{
				foreach (AiJourneyActionData action in journey.Actions)
				{
					if (action != null && action.Command != null && action.When == AiJourneyActionWhen.Reach && action.Step == step - 1 && (skipped == null || !skipped.Contains(step - 1)))
					{
						due.Add(action.Copy());
					}
				}
				foreach (AiJourneyActionData action in journey.Actions)
				{
					if (action != null && action.Command != null && action.When == AiJourneyActionWhen.Pass && action.Step == step && step < count)
					{
						due.Add(action.Copy());
					}
				}
			}
			return due;
		}

		/// <summary>
		/// The signal-fault answer the journey carries for the step the train is on, or null when there
		/// is none.
		/// </summary>
		public static AiJourneyActionData StandingSignalFaultAnswer(AiOrdersData orders)
		{
			if (!IsRunning(orders) || orders.Journey.Actions == null)
			{
				return null;
			}
			int step = Math.Max(0, orders.JourneyStepsDone);
			foreach (AiJourneyActionData action in orders.Journey.Actions)
			{
				if (action != null && action.Command != null && action.When == AiJourneyActionWhen.SignalFault && action.Step == step)
				{
					return action.Copy();
				}
			}
			return null;
		}

		/// <summary>
		/// A content key for a journey: its TFO id, its step count and a hash of its rail, steps and
		/// actions, so that a report made against a different journey is not mistaken for this one.
		/// </summary>
		public static string Key(AiJourneyData journey)
		{
			if (!HasSteps(journey))
			{
				return string.Empty;
			}
			StringBuilder body = new StringBuilder();
			body.Append(journey.RailIndex).Append(journey.RunsDown ? 'd' : 'u').Append((int)journey.End).Append(';');
			foreach (AiJourneyStepData step in journey.Steps)
			{
				if (step == null)
				{
					continue;
				}
				body.Append(step.RailIndex).Append(',')
					.Append(step.Position.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
					.Append((int)step.Kind).Append(',').Append(step.MaxSpeedKph.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
					.Append(step.DwellSeconds.ToString("0.##", CultureInfo.InvariantCulture)).Append(',').Append((int)step.Doors)
					.Append(step.WaitForDispatcher ? 'w' : '-').Append(step.Horn ? 'h' : '-').Append(',')
					.Append(step.ConnectionId ?? string.Empty).Append(';');
			}
			if (journey.Actions != null)
			{
				foreach (AiJourneyActionData action in journey.Actions)
				{
					if (action != null && action.Command != null)
					{
						body.Append(action.Step).Append('/').Append((int)action.When).Append('/').Append((int)action.Command.Kind).Append(';');
					}
				}
			}
			uint hash = 2166136261;
			string text = body.ToString();
			for (int i = 0; i < text.Length; i++)
			{
				hash = (hash ^ text[i]) * 16777619;
			}
			return (journey.TfoId ?? string.Empty) + "#" + journey.Steps.Count.ToString(CultureInfo.InvariantCulture) + "#" + hash.ToString("x8", CultureInfo.InvariantCulture);
		}

		/// <summary>What a dispatcher's action reads as in words.</summary>
		public static string ActionWords(AiCommandData command)
		{
			if (command == null)
			{
				return "nothing";
			}
			switch (command.Kind)
			{
				case AiCommandKind.HoldAtLocation:
					return "Hold at Location (" + (string.IsNullOrEmpty(command.Label) ? Metres(command.Position) : command.Label + ", " + Metres(command.Position)) + ")";
				case AiCommandKind.SetSpeedControl:
					return "Restricted Speed (" + command.SpeedKph.ToString("0.#", CultureInfo.InvariantCulture) + " km/h, " + Metres(command.FromPosition) + " to " + Metres(command.ToPosition) + ")";
				case AiCommandKind.SetHornEvent:
					return "Horn Event (" + Metres(command.Position) + (string.IsNullOrEmpty(command.HornPattern) ? string.Empty : ", " + command.HornPattern) + ")";
				case AiCommandKind.SetWorkZoneInstruction:
					return "Work Zone Instruction (zone " + command.WorkZoneId.ToString(CultureInfo.InvariantCulture) + ", " + command.WorkZoneInstruction.ToString() + ")";
				case AiCommandKind.AnswerAiRequest:
					return "Signal Fault answer (" + command.Instruction.ToString() + ")";
				default:
					return command.Kind.ToString();
			}
		}

		private static string Metres(double position)
		{
			return SpawnRules.IsFinite(position) ? Math.Round(position).ToString("#,0", CultureInfo.InvariantCulture) + " m" : "an unknown place";
		}
	}
}
