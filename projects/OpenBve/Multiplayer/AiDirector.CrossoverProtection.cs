using System;
using System.Collections.Generic;
using Multiplayer;
using Multiplayer.Diagnostics;
using Multiplayer.Data;
using OpenBveApi.Runtime;
using OpenBveApi.Trains;
using TrainManager.Trains;
using RouteManager2;
using RouteManager2.MessageManager;
using RouteManager2.SignalManager;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Drives dispatched AI trains through crossovers: keeps their crossover state, asks for, releases and abandons
	/// crossover protection, checks that the protection is shown by the signals, and reports manual overrides of crossover holds.
	/// </summary>
	internal static partial class AiDirector
	{
		/// <summary>The track connection on a rail within 100 m of a position, if any.</summary>
		private static TrackConnectionData CrossingAt(int rail, double position)
		{
			foreach (TrackConnectionData connection in TrackConnectionsBook.Connections)
			{
				if (connection == null || (connection.FromRail != rail && connection.ToRail != rail && connection.ViaRail != rail))
				{
					continue;
				}

				if (position >= TrackConnections.Low(connection) - 100.0 && position <= TrackConnections.High(connection) + 100.0)
				{
					return connection;
				}
			}

			return null;
		}

		/// <summary>
		/// Writes a crossover anomaly's state onto the train's driving.
		/// Every transition is logged — entering a verdict says what was measured — and emitted as a test metric.
		/// </summary>
		private static void SetCrossoverState(int trainId, TrainBase train, Driven driven, CrossoverState state, string id, CrossoverVerdict verdict, double speed)
		{
			bool changed = state != driven.CrossoverState || id != driven.CrossoverId || verdict.Cause != driven.CrossoverVerdict.Cause;
			CrossoverState was = driven.CrossoverState;
			driven.CrossoverState = state;
			if (id != null || state == CrossoverState.Clear)
			{
				driven.CrossoverId = id;
			}

			driven.CrossoverVerdict = verdict;
			if (!changed)
			{
				return;
			}

			Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " crossover " + (id ?? "-") + ": " + was + " -> " + state +
				(verdict.Clear ? string.Empty : " (" + CrossoverInterlock.InWords(verdict.Cause) + ": " + verdict.Measured + ")") +
				", leading end at " + Metres(train.FrontCarTrackPosition) + ", " + Kph(speed * 3.6) + ".", true);
			MultiplayerTestMetrics.Emit("ai_crossover",
				("trainId", trainId), ("state", state.ToString()), ("was", was.ToString()), ("connection", id ?? string.Empty),
				("cause", verdict.Cause.ToString()), ("reason", verdict.Reason ?? string.Empty), ("measured", verdict.Measured ?? string.Empty),
				("leadingEnd", train.FrontCarTrackPosition), ("frontRail", train.FrontRail), ("rearRail", train.RearRail), ("speed", speed));
		}

		/// <summary>
		/// Writes a crossover's state, its hold and fouling positions, and the reason for any verdict onto the train's status.
		/// </summary>
		private static void ReportCrossover(AiStatusData status, CrossoverState state, string id, int toRail, double hold, double fouling, CrossoverVerdict verdict)
		{
			status.CrossoverState = state;
			status.CrossoverConnectionId = id ?? string.Empty;
			status.CrossoverToRail = toRail;
			status.CrossoverHoldPosition = hold;
			status.CrossoverFoulingPosition = fouling;
			status.CrossoverCause = verdict.Cause;
			status.CrossoverReason = verdict.Clear ? string.Empty : Capitalised(verdict.Reason) ?? string.Empty;
		}

		private static string Capitalised(string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}

		/// <summary>Sends a protection request, said once and said again only when what is being asked has changed or three seconds have passed.</summary>
		/// <param name="key">A key unique to what is being asked: once per connection of a route, and once per reservation afterwards.</param>
		private static void SendReservation(string key, CrossoverReservationRequestData request)
		{
			double now = MultiplayerClock.NowUnixMs / 1000.0;
			KeyValuePair<CrossoverReservationAction, double> sent;
			if (reservationSent.TryGetValue(key, out sent) && sent.Key == request.Action && now - sent.Value < 3.0 && now >= sent.Value)
			{
				return;
			}

			reservationSent[key] = new KeyValuePair<CrossoverReservationAction, double>(request.Action, now);
			ProtectionHoldsBook.Send(request);
			Program.FileSystem.AppendToLogFile(
				"multiplayer: AI train " + request.TrainId + " crossover protection " + request.Action + " " +
				(string.IsNullOrEmpty(request.ReservationId) ? request.ConnectionId : request.ReservationId) +
				(request.Action == CrossoverReservationAction.Request
					? ": Track 0 " + Metres(request.AreaRear) + "–" + Metres(request.AreaFront) +
						", signals " + CrossoverProtection.SignalsInWords(request.Signals) +
						", released at " + Metres(request.ReleasePosition)
					: (string.IsNullOrEmpty(request.Detail) ? string.Empty : ": " + request.Detail)) + ".", true);
			MultiplayerTestMetrics.Emit("ai_protection_sent",
				("trainId", request.TrainId), ("action", request.Action.ToString()), ("reservation", request.ReservationId ?? string.Empty),
				("connection", request.ConnectionId ?? string.Empty), ("areaRear", request.AreaRear), ("areaFront", request.AreaFront),
				("signals", CrossoverProtection.SignalsInWords(request.Signals)));
		}

		/// <summary>
		/// The reservation a train asks for to take a crossing: the area is the train on it, the release point is measured
		/// from the fouling point, and the signals are those protecting the area. <paramref name="connection"/> is the route's
		/// own description of the crossing, when there is one: its running clearance and whether its red is extended.
		/// </summary>
		internal static CrossoverReservationRequestData RequestFor(int trainId, CurrentRoute route, CrossoverConflict conflict, CrossoverFacts facts, TrackConnectionData connection, bool down)
		{
			double functional = Math.Abs(conflict.Fouling - conflict.FoulLow) <= Math.Abs(conflict.Fouling - conflict.FoulHigh) ? conflict.FoulHigh : conflict.FoulLow;
			return new CrossoverReservationRequestData
			{
				Action = CrossoverReservationAction.Request,
				TrainId = trainId,
				Kind = CrossoverReservationKind.Junction,
				ConnectionId = conflict.Id,
				Name = conflict.Name,
				AreaRear = facts.Area.Rear,
				AreaFront = facts.Area.Front,
				Fouling = conflict.Fouling,
				ReleasePosition = CrossoverProtection.ReleasePoint(conflict.Fouling, functional, connection == null ? 0.0 : connection.ClearanceMetres, down),
				RunsDown = down,
				Signals = ProtectingSignals(route, facts.Area, connection != null && connection.ExtendedRed)
			};
		}

		/// <summary>
		/// The signals that protect the train's own back (<see cref="CrossoverProtection.ProtectingSignals"/>):
		/// the danger signal at its rear with, where there is one, the next one back at caution.
		/// </summary>
		internal static List<ProtectionSignalData> ProtectingSignals(CurrentRoute route, SpawnFootprint area, bool extended)
		{
			var protectors = new List<ProtectionSignalData>();
			Section[] sections = route == null ? null : route.Sections;
			if (sections == null || sections.Length == 0 || !area.IsMeasured)
			{
				return protectors;
			}

			int guard;
			int routeSignal;
			CrossoverProtection.ProtectingSignals(
				sections.Length,
				i => sections[i] == null ? double.NaN : sections[i].TrackPosition,
				i => sections[i] != null && !sections[i].Invisible && sections[i].Aspects != null && sections[i].Aspects.Length != 0,
				area.Rear, extended, out guard, out routeSignal);
			if (guard < 0)
			{
				return protectors;
			}

			protectors.Add(new ProtectionSignalData
			{
				Section = guard,
				Position = sections[guard].TrackPosition,
				Aspect = ProtectionAspect.Red,
				Extended = extended,
				Role = ProtectionRole.Protecting
			});
			if (routeSignal >= 0)
			{
				protectors.Add(new ProtectionSignalData
				{
					Section = routeSignal,
					Position = sections[routeSignal].TrackPosition,
					Aspect = ProtectionAspect.Caution,
					Role = ProtectionRole.Route
				});
			}

			return protectors;
		}

		/// <summary>
		/// Why a reservation's protection is not yet shown by the route's signals, or null when it is: every protecting
		/// signal must be held for the reservation, a danger one must have its block protection on, each must show an aspect
		/// no less restrictive than asked for, and a danger one must be lit red.
		/// </summary>
		internal static string ProtectionUnseen(CurrentRoute route, CrossoverReservationData r, AbstractTrain self)
		{
			Section[] sections = route == null ? null : route.Sections;
			if (sections == null)
			{
				return "this game has no signals to see the protection on.";
			}

			double time = route.SecondsSinceMidnight;
			foreach (ProtectionSignalData data in r.Signals)
			{
				int at = ProtectionHoldsBook.SectionOf(sections, data);
				string needed = "the signal at " + Metres(data.Position);
				if (at < 0)
				{
					return needed + " is not one this game's route has.";
				}

				Section section = sections[at];
				if (!Array.Exists(section.ProtectionHolds, h => h.Holder == r.Id))
				{
					return needed + " is not held for the protection yet.";
				}

				if (data.Aspect == ProtectionAspect.Red && !section.DispatcherBlockProtection)
				{
					return needed + " has its block protection off: its red would stop nobody.";
				}

				int set = section.CurrentAspect;
				int wanted = section.AspectIndexForColour(data.Aspect == ProtectionAspect.Red ? 0 : 1);
				if (set < 0 || set >= section.Aspects.Length || wanted < 0 || section.Aspects[set].Number > section.Aspects[wanted].Number)
				{
					return needed + " does not enforce " + (data.Aspect == ProtectionAspect.Red ? "danger" : "caution") + " yet.";
				}

				// A danger signal that is dark or does not show red protects nobody.
				if (data.Aspect == ProtectionAspect.Red)
				{
					AiSignalFacts facts = AiSignalReading.Read(section, time, self);
					if (facts.Rule.LampDark)
					{
						return needed + " protecting the area is dark, and an OFF or blank signal never counts as protection.";
					}

					if (!facts.Rule.LampRed)
					{
						return needed + " protecting the area does not show red" +
							(facts.Effect == SignalFailureEffect.None ? "." : " (failed: " + facts.Effect + ").");
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Doing what any crossover protection needs doing while a train holds one: releasing what is finished with,
		/// abandoning what is no longer wanted, and asking for the protections the active journey names ahead.
		/// </summary>
		private static void ProtectionUpkeep(int trainId, TrainBase train, AiOrdersData orders, Driven driven, RailPath path, CrossoverConflict? next, double speed, double elapsed)
		{
			bool down = train.MultiplayerRunsDown;
			double front = train.FrontCarTrackPosition;
			double rear = train.RearCarTrackPosition;

			foreach (CrossoverReservationData r in ProtectionHoldsBook.Of(trainId))
			{
				// A protection this train already holds is never asked for again.
				if (r.Kind == CrossoverReservationKind.Custom)
				{
					driven.ProtectionsDone.Add(r.ConnectionId);
				}

				var release = new CrossoverReservationRequestData { TrainId = trainId, ReservationId = r.Id, ConnectionId = r.ConnectionId };

				// A junction is committed to from the moment its train is across it, which is before its request can say so.
				bool overFouling = AiJourneys.Ahead(front, r.Fouling, down) < -3.0;

				// Once the trailing end is past the release point and the train's track is clear of the area, the reservation is released.
				if (CrossoverProtection.IsPast(rear, r.ReleasePosition, down) && SectionsSafe(train, r, down))
				{
					release.Action = CrossoverReservationAction.Release;
					release.Detail = "the trailing end is past " + Metres(r.ReleasePosition);
					SendReservation(r.Id, release);
				}
				else if (r.Kind == CrossoverReservationKind.Junction)
				{
					// Across the fouling point and no longer in range: the work at the junction is complete.
					if (overFouling && r.State != CrossoverReservationState.Releasing)
					{
						release.Action = CrossoverReservationAction.Crossing;
						SendReservation(r.Id, release);
					}
					else
					{
						bool wanted = overFouling || next.HasValue && next.Value.Id == r.ConnectionId ||
							(OnPath(path, r.ConnectionId) && AiJourneys.Ahead(front, r.Fouling, down) > -1.0);
						if (wanted)
						{
							driven.ReservationUnneededFor.Remove(r.Id);
						}
						else
						{
							// Not wanted any more: abandon it once it has gone unneeded for three seconds, so that the
							// junction is not held shut behind it until it expires.
							double waited;
							driven.ReservationUnneededFor.TryGetValue(r.Id, out waited);
							waited += elapsed;
							driven.ReservationUnneededFor[r.Id] = waited;
							if (waited >= 3.0)
							{
								release.Action = CrossoverReservationAction.Cancel;
								release.Detail = "its journey no longer takes " + (string.IsNullOrEmpty(r.Name) ? r.ConnectionId : r.Name);
								SendReservation(r.Id, release);
							}
						}
					}
				}
			}

			// Ask for each protection the active journey names, from when the leading end reaches its trigger position
			// until the trailing end is past its release position, unless it is already held.
			AiJourneyData journey = AiPaths.Active(orders);
			var protections = journey == null ? null : journey.Protections;
			if (protections == null)
			{
				return;
			}

			foreach (AiJourneyProtectionData protection in protections)
			{
				string name = AiJourneys.ProtectionKey(protection);
				if (!driven.ProtectionsDone.Contains(name) && AiJourneys.Ahead(front, protection.TriggerPosition, down) <= 0.0 &&
					!CrossoverProtection.IsPast(rear, protection.ReleasePosition, down))
				{
					SendReservation(name + "@" + trainId.ToString(System.Globalization.CultureInfo.InvariantCulture),
						AiJourneys.ProtectionRequest(journey, protection, trainId));
				}
			}
		}

		private static bool OnPath(RailPath path, string connectionId)
		{
			if (path == null)
			{
				return false;
			}

			foreach (RailPath.Crossing crossing in path.Crossings)
			{
				if (crossing.ConnectionId == connectionId)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Whether the train's track is certainly clear of a reservation's area on Track 0, measured against the release
		/// point and the protecting signals. With no span on Track 0 known, this goes on the trailing end alone.
		/// </summary>
		private static bool SectionsSafe(TrainBase train, CrossoverReservationData r, bool down)
		{
			double frontSpan;
			double rearSpan;
			if (!train.TryGetRail0Span(out frontSpan, out rearSpan))
			{
				return true;
			}

			double hold = double.PositiveInfinity;
			foreach (ProtectionSignalData signal in r.Signals)
			{
				if (signal != null && SpawnRules.IsFinite(signal.Position))
				{
					hold = Math.Min(hold, signal.Position);
				}
			}

			if (!SpawnRules.IsFinite(hold))
			{
				hold = r.AreaRear;
			}

			if (r.Kind == CrossoverReservationKind.Junction)
			{
				return down ? rearSpan < Math.Min(r.ReleasePosition, r.AreaRear) : frontSpan > Math.Max(r.ReleasePosition, hold);
			}

			return rearSpan < hold || frontSpan > r.AreaFront;
		}

		/// <summary>
		/// Judges what manual override of a crossover hold can be offered, or how one in force stands, and writes it onto the status.
		/// Logged once per transition and emitted as a test metric.
		/// </summary>
		private static void CrossoverOverrideReport(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, bool stopped)
		{
			// Start from no offer; a hold that still stands fills these in below.
			status.OverrideOffer = CrossoverOverrideOffer.None;
			status.OverrideReason = string.Empty;
			status.OverrideSignals = new List<ProtectionSignalData>();
			status.OverridePlayerName = string.Empty;
			status.OverridePlayerFront = double.NaN;

			CrossoverConflict? detail = driven.OverrideConflict;
			if (!detail.HasValue)
			{
				// No hold any more: an override that was logged is logged as over.
				LogOverride(trainId, driven, default(CrossoverOverrideVerdict), null);
				return;
			}

			CrossoverConflict conflict = detail.Value;
			CrossoverReservationData own = ProtectionHoldsBook.Find(trainId, CrossoverReservationKind.Junction, conflict.Id);
			bool holding = status.CrossoverState == CrossoverState.HoldingShort && stopped && driven.CrossoverId == conflict.Id;
			if (!holding && (own == null || !own.Override))
			{
				LogOverride(trainId, driven, default(CrossoverOverrideVerdict), null);
				return;
			}

			CrossoverFacts facts = ConservativeInterlock.Facts(trainId, train, conflict);

			var judged = new CrossoverOverrideFacts
			{
				Holding = holding,
				SafeState = orders.AlertOpen || driven.PendingAlert != null,
				OverrideInForce = own != null && own.Override,
				RunsDown = train.MultiplayerRunsDown,
				Cause = driven.CrossoverVerdict.Cause,
				CauseReason = driven.CrossoverVerdict.Reason,
				Fouling = Math.Min(conflict.FoulLow, conflict.FoulHigh),
				AreaFront = facts.Area.Front,
				Signals = SignalsShortOf(Program.CurrentRoute, Math.Min(conflict.FoulLow, conflict.FoulHigh), train),
				Occupants = facts.Occupants,
				Sections = facts.Sections,
				Unheard = facts.Unheard,
				Own = own,
				// Everyone else's reservations.
				Others = ProtectionHoldsBook.Reservations.FindAll(x => x != null && x.TrainId != trainId)
			};
			CrossoverOverrideVerdict verdict = CrossoverOverride.Judge(judged);

			status.OverrideOffer = verdict.Offer;
			status.OverrideReason = verdict.Reason ?? string.Empty;
			status.OverrideSignals = verdict.Signals ?? new List<ProtectionSignalData>();
			status.OverridePlayerName = verdict.PlayerName ?? string.Empty;
			status.OverridePlayerFront = verdict.PlayerFront;
			LogOverride(trainId, driven, verdict, conflict.Id);
		}

		private static void LogOverride(int trainId, Driven driven, CrossoverOverrideVerdict verdict, string connectionId)
		{
			string currentKey = verdict.Offer == CrossoverOverrideOffer.None ? null : connectionId + "|" + verdict.Offer + "|" + verdict.Reason;
			if (driven.OverrideLogged == currentKey)
			{
				return;
			}

			bool wasOverriding = driven.OverrideLogged != null;
			driven.OverrideLogged = currentKey;
			if (currentKey == null && !wasOverriding)
			{
				return;
			}

			ProtectionSignalData signal = verdict.Signals == null || verdict.Signals.Count == 0 ? null : verdict.Signals[0];
			Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " crossover hold override " + (connectionId ?? "-") + ": " + CrossoverOverride.InWords(verdict.Offer) +
				(string.IsNullOrEmpty(verdict.Reason) ? string.Empty : " (" + verdict.Reason + ")") +
				(signal == null ? string.Empty : ", protecting signal " + Metres(signal.Position) + " (section " + signal.Section + ")") + ".", true);
			MultiplayerTestMetrics.Emit("ai_crossover_override",
				("trainId", trainId), ("connection", connectionId ?? string.Empty), ("offer", verdict.Offer.ToString()), ("reason", verdict.Reason ?? string.Empty),
				("signalSection", signal == null ? -1 : signal.Section), ("signalPosition", signal == null ? double.NaN : signal.Position),
				("player", verdict.PlayerName ?? string.Empty), ("playerFront", verdict.PlayerFront));
		}

		/// <summary>
		/// Up to three visible signals at or short of the fouling point, in track order, by section and position.
		/// An OFF or failed one is reported as such, and the signal's block protection switch is carried through too.
		/// </summary>
		private static List<CrossoverOverrideSignal> SignalsShortOf(CurrentRoute route, double fouling, TrainBase self)
		{
			var stop = new List<CrossoverOverrideSignal>();
			Section[] sections = route == null ? null : route.Sections;
			if (sections == null || sections.Length == 0 || !SpawnRules.IsFinite(fouling))
			{
				return stop;
			}

			double time = route.SecondsSinceMidnight;
			int fromTrain = -1;
			for (int i = 0; i < sections.Length; i++)
			{
				if (sections[i] != null && sections[i].TrackPosition <= fouling)
				{
					fromTrain = i;
				}
			}

			for (int i = fromTrain; i >= 0 && stop.Count < 3; i--)
			{
				Section section = sections[i];
				if (section == null || section.Invisible || section.Aspects == null || section.Aspects.Length == 0)
				{
					continue;
				}

				AiSignalFacts facts = AiSignalReading.Read(section, time, self);
				string unsafeKind = null;
				if (section.DispatcherDark || facts.Rule.LampDark)
				{
					unsafeKind = "OFF";
				}
				else if (facts.Effect != SignalFailureEffect.None)
				{
					unsafeKind = "failed (" + facts.Effect + ")";
				}

				stop.Insert(0, new CrossoverOverrideSignal
				{
					Section = i,
					Position = section.TrackPosition,
					Unsafe = unsafeKind,
					BlockProtection = section.DispatcherBlockProtection
				});
			}

			return stop;
		}
	}
}
