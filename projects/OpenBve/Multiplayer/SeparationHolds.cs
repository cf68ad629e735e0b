using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Interface;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.BrakeSystems;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>What a cut is holding for a brake pipe separation — see
	/// <see cref="Separated"/>.</summary>
	internal static class SeparationHolds
	{
		/// <summary>The sampling interval of the separation diagnostic: short enough that stopping distances measured
		/// off its telemetry are good to a few metres.</summary>
		private const double SampleSeconds = 0.25;

		/// <summary>A cut this session holds, and the part of the separation it is.</summary>
		private sealed class Held
		{
			/// <summary>The train it brakes: the player's train, or a TrainClient's.</summary>
			internal TrainBase Train;

			/// <summary>True for the player's own train — the part this game retains — false for a detached consist.</summary>
			internal bool Own;

			/// <summary>True for the part that was cut off; false for the part retained, or when that is not known.</summary>
			internal bool Detached;

			/// <summary>The other part of the same separation, when this client cut both off.</summary>
			internal TrainBase Partner;

			/// <summary>The train's id on the server, or -1 when it has none yet (immediately
			/// after the cut); learned at the train's next report.</summary>
			internal int Id = -1;

			/// <summary>The <see cref="Id"/> of <see cref="Partner"/>.</summary>
			internal int PartnerId = -1;

			/// <summary>Its speed the moment it was cut off, in m/s (positive).</summary>
			internal double SpeedAtSeparation;

			/// <summary>The front end's position when it was cut off, metres along its track.</summary>
			internal double StartPosition;

			/// <summary>The simulated time it was cut off.</summary>
			internal double StartSeconds;

			/// <summary>True once it was taken up rather than cut off.</summary>
			internal bool TakenUp;

			/// <summary>True once it stopped, and the diagnostic's sampling stopped with it.</summary>
			internal bool Stopped;

			/// <summary>True once its emergency brake has been seen applied.</summary>
			internal bool EmergencySeen;

			/// <summary>Simulated seconds since its last diagnostic sample.</summary>
			internal double SinceSample = double.PositiveInfinity;

			/// <summary>True when the hold is to come off once this part stands, its pipe already closed by a recoupling.</summary>
			internal bool LiftWhenStanding;
		}

		private static readonly List<Held> Parts = new List<Held>();

		/// <summary>Forgets this session's holds — its trains leave the world with it.</summary>
		internal static void Reset()
		{
			foreach (Held part in Parts)
			{
				if (part.Train != null) part.Train.MultiplayerSeparationHold = false;
			}
			if (Parts.Count > 0)
				Program.FileSystem.AppendToLogFile("multiplayer: " + Parts.Count + " brake pipe separation hold(s) forgotten with the session.");
			Parts.Clear();
		}

		/// <summary>Called the moment this game's own train cut off cars by decelerating:
		/// holds both its front part and the consist it left behind, each on its emergency brake, until
		/// they are recoupled or a dispatcher recovers the brake pipe.</summary>
		/// <param name="remaining">The player's train: its front part.</param>
		/// <param name="cut">The cars it left behind.</param>
		/// <param name="speed">Its speed, in m/s (magnitude).</param>
		internal static void Separated(TrainBase remaining, TrainBase cut, double speed)
		{
			// Both parts' emergency brakes engaging are the outcome of the separation, not a cause of their own.
			EmergencyBrakeMonitor.Noting(remaining, EmergencyBrakeCause.Separation);
			EmergencyBrakeMonitor.Noting(cut, EmergencyBrakeCause.Separation);
			if (remaining == null || cut == null || Program.Connection?.Data == null) return;
			// When the dispatcher's fault put the cut on the front end, the emergency application belongs in the
			// mechanical failure already cutting it off — not in a player separation hold.
			CouplerFailures.Separation failure = CouplerFailures.Separating;
			if (failure != null && failure.Train == remaining)
			{
				if (failure.Charged)
					HoldParted(remaining, failure.TrainId, failure.Own, cut, speed);
				return;
			}
			// An AI host does not hold a consist.
			if (Program.MultiplayerAiHostMode)
			{
				return;
			}
			if (!ReferenceEquals(remaining, TrainManagerBase.PlayerTrain) || !BrakePipeSeparation.IsMoving(speed)) return;

			double now = Program.CurrentRoute.SecondsSinceMidnight;
			Held body = Hold(remaining, Program.Connection.Data.ID, true, false, speed, now, false);
			Held freight = Hold(cut, -1, false, true, speed, now, false);
			body.Partner = cut;
			freight.Partner = remaining;
			body.PartnerId = -1;
			freight.PartnerId = body.Id;
			if (!remaining.Handles.EmergencyBrake.Driver)
				remaining.Handles.EmergencyBrake.Apply();
			if (!cut.Handles.EmergencyBrake.Driver)
				cut.Handles.EmergencyBrake.Apply();
			MultiplayerMessages.Show("Brake pipe separated: emergency brake applied on both parts. Held until recoupled or a dispatcher recovers the brake pipe.", MessageColor.Red);
			Program.FileSystem.AppendToLogFile(
				"multiplayer: MOVING UNCOUPLING at " + Kph(speed) + " km/h: brake pipe separated; the player's train (" +
				remaining.Cars.Length + " cars, front at " + Metres(body.StartPosition) + " m) and the cars cut off (" +
				cut.Cars.Length + " cars, front at " + Metres(freight.StartPosition) + " m) are both held on their emergency brake, power cut, from this frame.");
			MultiplayerTestMetrics.Emit("separation_hold_on",
				("speed", speed),
				("remainingCars", remaining.Cars.Length),
				("cutCars", cut.Cars.Length),
				("remainingPosition", body.StartPosition),
				("cutPosition", freight.StartPosition),
				("remainingHold", remaining.MultiplayerSeparationHold),
				("cutHold", cut.MultiplayerSeparationHold),
				("remainingUnrestorable", BrakesUnrestorable(remaining)),
				("cutUnrestorable", BrakesUnrestorable(cut)),
				("cutBrake", cut.Cars[0].CarBrake?.GetType().Name ?? "none"));
		}

		/// <summary>Holds both halves of a consist whose charged joint broke by itself, each on its emergency brake.</summary>
		/// <param name="remaining">This game's half: the cars still coupled.</param>
		/// <param name="remainingId">Its server id.</param>
		/// <param name="own"><c>true</c> for the player's train.</param>
		/// <param name="cut">What parted.</param>
		/// <param name="speed">Its speed at the parting, in m/s.</param>
		private static void HoldParted(TrainBase remaining, int remainingId, bool own, TrainBase cut, double speed)
		{
			double now = Program.CurrentRoute.SecondsSinceMidnight;
			Held body = Hold(remaining, remainingId, own, false, speed, now, false);
			Held freight = Hold(cut, -1, false, true, speed, now, false);
			body.Partner = cut;
			freight.Partner = remaining;
			// The other half's id is already known here — unlike a cut, where
			// the detached part gets its id with its first report.
			body.PartnerId = -1;
			freight.PartnerId = remainingId;
			if (!remaining.Handles.EmergencyBrake.Driver) remaining.Handles.EmergencyBrake.Apply();
			if (!cut.Handles.EmergencyBrake.Driver) cut.Handles.EmergencyBrake.Apply();
			Program.FileSystem.AppendToLogFile(
				"multiplayer: MECHANICAL FAILURE at " + Kph(speed) + " km/h: the joint's charged brake pipe parted; " + Of(body) + " (" + remaining.Cars.Length +
				" cars, front at " + Metres(body.StartPosition) + " m) and the cars cut off (" + cut.Cars.Length + " cars, front at " + Metres(freight.StartPosition) + " m) are both held on their emergency brake, power cut, from this frame.");
			MultiplayerTestMetrics.Emit("separation_hold_on",
				("speed", speed), ("mechanical", true), ("trainId", remainingId),
				("remainingCars", remaining.Cars.Length), ("cutCars", cut.Cars.Length),
				("remainingPosition", body.StartPosition), ("cutPosition", freight.StartPosition),
				("remainingHold", remaining.MultiplayerSeparationHold), ("cutHold", cut.MultiplayerSeparationHold),
				("remainingUnrestorable", BrakesUnrestorable(remaining)), ("cutUnrestorable", BrakesUnrestorable(cut)),
				("cutBrake", cut.Cars[0].CarBrake?.GetType().Name ?? "none"));
		}

		/// <summary>Brings a consist under this game's brake pipe separation hold. Replaces any hold already on the
		/// train rather than stacking another.</summary>
		/// <param name="train">The consist to hold.</param>
		/// <param name="id">Its server id; -1 if it has none yet.</param>
		/// <param name="own"><c>true</c> for the player's own train.</param>
		/// <param name="detached"><c>true</c> when this part is the detached one of a parting.</param>
		/// <param name="speed">Its current speed, in m/s.</param>
		/// <param name="seconds">The simulated time the hold starts.</param>
		/// <param name="takenUp"><c>true</c> when the consist is taken up from another game's report.</param>
		/// <returns>The hold raised, for a name in what is said about it.</returns>
		private static Held Hold(TrainBase train, int id, bool own, bool detached, double speed, double seconds, bool takenUp)
		{
			Held held = Parts.FirstOrDefault(p => ReferenceEquals(p.Train, train));
			if (held == null)
			{
				held = new Held { Train = train };
				Parts.Add(held);
			}
			held.Id = id;
			held.Own = own;
			held.Detached = detached;
			held.SpeedAtSeparation = speed;
			held.StartPosition = train.FrontCarTrackPosition;
			held.StartSeconds = seconds;
			held.TakenUp = takenUp;
			held.LiftWhenStanding = false;
			held.Stopped = false;
			held.EmergencySeen = false;
			held.SinceSample = double.PositiveInfinity;
			train.MultiplayerSeparationHold = true;
			return held;
		}

		/// <summary>Names the hold on <paramref name="cut"/> with the id its report carried, and tells the holds
		/// partnered with it that id too.</summary>
		internal static void Identified(TrainBase cut, int id)
		{
			Held held = Parts.FirstOrDefault(p => ReferenceEquals(p.Train, cut));
			if (held == null) return;
			held.Id = id;
			foreach (Held other in Parts.Where(p => ReferenceEquals(p.Partner, cut)))
				other.PartnerId = id;
		}

		/// <summary>The hold on a train and what it is waiting for; for a held train this session holds no record of,
		/// whatever its speed says (<see cref="BrakePipeSeparation.StateAt"/>).</summary>
		internal static SeparationHoldState StateOf(TrainBase train)
		{
			if (train == null || !train.MultiplayerSeparationHold) return SeparationHoldState.None;
			Held held = Parts.FirstOrDefault(p => ReferenceEquals(p.Train, train));
			if (held == null) return BrakePipeSeparation.StateAt(train.CurrentSpeed);
			return held.Stopped ? SeparationHoldState.Stopped : SeparationHoldState.Braking;
		}

		/// <summary>True while <paramref name="train"/> is under a brake pipe separation hold.</summary>
		internal static bool IsHeld(TrainBase train) => train != null && train.MultiplayerSeparationHold;

		/// <summary>The reason a recoupling between <paramref name="train"/> and <paramref name="standing"/> must be
		/// refused right now — either one still moving under its hold, or both held — or <c>null</c> if none.</summary>
		internal static string CouplingRefusal(TrainBase train, TrainBase standing)
		{
			foreach (TrainBase part in new[] { train, standing })
			{
				if (IsHeld(part) && Math.Abs(part.CurrentSpeed) > 0.05)
					return "Brake pipe separated — EMG held: a part still braking from the separation cannot be coupled; they only collide.";
			}
			if (!IsHeld(train) || !IsHeld(standing))
				return null;
			return "Brake pipe separated — EMG held: both parts are held; recouple by driving one onto the other after its Brake Pipe Recovery.";
		}

		/// <summary>True when every one of the consist's cars runs an automatic air brake of a known type;
		/// false for an empty consist.</summary>
		internal static bool BrakesUnrestorable(TrainBase train)
		{
			if (train?.Cars == null || train.Cars.Length == 0) return false;
			foreach (CarBase car in train.Cars)
			{
				if (car?.CarBrake == null || !(car.CarBrake is AutomaticAirBrake) || car.CarBrake.BrakeType == BrakeType.None)
					return false;
			}
			return true;
		}

		/// <summary>Called every frame: samples how far each held consist has gone from its cut, and notes when
		/// it comes to a stand.</summary>
		internal static void Update(double realTimeElapsed)
		{
			if (Parts.Count == 0) return;
			double seconds = Program.CurrentRoute.SecondsSinceMidnight;
			foreach (Held held in Parts.ToList())
			{
				TrainBase train = held.Train;
				if (train == null || train.State == TrainState.DisposePending || train.State == TrainState.Bogus)
				{
					Parts.Remove(held);
					continue;
				}
				// Re-asserted every frame: the flag is what the physics reads.
				train.MultiplayerSeparationHold = true;
				double speed = train.CurrentSpeed;
				if (!held.EmergencySeen && train.Handles.EmergencyBrake != null && train.Handles.EmergencyBrake.Actual)
				{
					held.EmergencySeen = true;
					MultiplayerTestMetrics.Emit("separation_emg_applied", Fields(held, speed).ToArray());
				}
				held.SinceSample += realTimeElapsed;
				if (!held.Stopped && held.SinceSample >= SampleSeconds)
				{
					held.SinceSample = 0.0;
					MultiplayerTestMetrics.Emit("separation_sample", Fields(held, speed).ToArray());
				}

				if (held.Stopped) continue;
				if (Math.Abs(speed) <= 0.05)
				{
					held.Stopped = true;
					double metres = Math.Abs(train.FrontCarTrackPosition - held.StartPosition);
					double time = Math.Max(0.0, seconds - held.StartSeconds);
					double deceleration = time > 0.0 ? Math.Abs(held.SpeedAtSeparation) / time : double.NaN;
					Program.FileSystem.AppendToLogFile("multiplayer: brake pipe separation: " + Of(held) + " is at a stand at " + Metres(train.FrontCarTrackPosition) +
						" m, " + metres.ToString("0.0", CultureInfo.InvariantCulture) + " m and " + time.ToString("0.0", CultureInfo.InvariantCulture) + " s after " +
						(held.TakenUp ? "this game took it up" : "the cars parted") + " at " + Kph(held.SpeedAtSeparation) + " km/h (" +
						deceleration.ToString("0.00", CultureInfo.InvariantCulture) + " m/s² on average); held on its emergency brake.");
					List<(string, object)> fields = Fields(held, speed);
					fields.Add(("metres", metres));
					fields.Add(("seconds", time));
					fields.Add(("deceleration", deceleration));
					fields.Add(("mass", Mass(train)));
					MultiplayerTestMetrics.Emit("separation_part_stopped", fields.ToArray());
					if (held.Own)
					{
						MultiplayerMessages.ShowUntilMoving(
							"Brake pipe separated — EMG held: stopped. Waiting for a recoupling or the dispatcher's Brake Pipe Recovery.",
							MessageColor.Red);
						TrainPositionSender.NeedToUpdateForNewOperator = true;
					}
					if (held.LiftWhenStanding)
						Lift(held, "the recoupling closed its brake pipe, and it stands");
				}
			}
		}

		/// <summary>The fields every separation-diagnostic report carries about a held part.</summary>
		private static List<(string, object)> Fields(Held held, double speed)
		{
			TrainBase train = held.Train;
			return new List<(string, object)>
			{
				("part", held.Own ? "remaining" : (held.Detached ? "detached" : "other")),
				("id", held.Id), ("takenUp", held.TakenUp), ("speed", speed), ("speedAtSeparation", held.SpeedAtSeparation),
				("trackPosition", train.FrontCarTrackPosition), ("startPosition", held.StartPosition),
				("simSeconds", Program.CurrentRoute.SecondsSinceMidnight - held.StartSeconds),
				("cars", train.Cars.Length),
				("emergencyActual", train.Handles.EmergencyBrake?.Actual ?? false),
				("emergencySafety", train.Handles.EmergencyBrake?.Safety ?? false),
				("emergencyDriver", train.Handles.EmergencyBrake?.Driver ?? false),
				("powerDriver", train.Handles.Power?.Driver ?? 0),
				("powerSafety", train.Handles.Power?.Safety ?? 0),
				("powerActual", train.Handles.Power?.Actual ?? 0),
				("brakeDriver", train.Handles.Brake?.Driver ?? 0),
				("reverserDriver", train.Handles.Reverser?.Driver.ToString() ?? "none"),
				("ai", train.AI?.GetType().Name ?? "none"),
				("brakePipe", train.Cars[0].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN),
				("brakeCylinder", train.Cars[0].CarBrake?.BrakeCylinder?.CurrentPressure ?? double.NaN),
				("acceleration", train.Specs.CurrentAverageAcceleration)
			};
		}

		/// <summary>A train's total mass in tonnes, recorded with every held part's measured stopping distance.</summary>
		private static double Mass(TrainBase train)
		{
			double kilograms = 0.0;
			foreach (CarBase car in train.Cars)
			{
				if (car != null) kilograms += car.CurrentMass;
			}
			return kilograms / 1000.0;
		}

		/// <summary>Called when a consist another game reported as held for its brake pipe separation is taken up here:
		/// brings it under this session's own hold, on its emergency brake, unless it is already held under that id or
		/// the server has already handed the detached consist over.</summary>
		internal static void TakeUp(int clientId, TrainBase train, TrainData last, string how)
		{
			if (train?.Cars == null || train.Cars.Length == 0 || last == null || last.SeparationHold == SeparationHoldState.None) return;
			// A part already held for this very train under this id stays as it was.
			Held present = Parts.FirstOrDefault(p => ReferenceEquals(p.Train, train));
			if (present != null && present.Id == clientId) return;
			// Do not start a hold on a detached consist the server has already handed over.
			HeldTrainData announced = HeldTrains.Announced(clientId);
			if (announced != null && announced.Detached && TakeoverRules.IsTakenOver(announced.DetachedStatus))
				return;
			present = Hold(train, clientId, false, announced != null && announced.Detached, train.CurrentSpeed, Program.CurrentRoute.SecondsSinceMidnight, true);
			EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.Separation);
			if (!train.Handles.EmergencyBrake.Driver)
				train.Handles.EmergencyBrake.Apply();
			Program.FileSystem.AppendToLogFile("multiplayer: " + Of(present) + " is taken up " + how + " still held for its brake pipe separation (" + last.SeparationHold +
				"), at " + Kph(train.CurrentSpeed) + " km/h, front at " + Metres(train.FrontCarTrackPosition) + " m: on its emergency brake here until it is recoupled or recovered.");
			MultiplayerTestMetrics.Emit("separation_taken_up", Fields(present, train.CurrentSpeed).Concat(new (string, object)[] { ("reported", last.SeparationHold.ToString()), ("how", how) }).ToArray());
		}

		/// <summary>Releases every hold on a train another game hosts under this id: it is no longer this game's
		/// to maintain.</summary>
		internal static void LetGo(int clientId)
		{
			if (clientId < 0) return;
			foreach (Held part in Parts.Where(p => p.Id == clientId && !p.Own).ToList())
			{
				Parts.Remove(part);
				if (part.Train != null) part.Train.MultiplayerSeparationHold = false;
				Program.FileSystem.AppendToLogFile("multiplayer: " + Of(part) + ", held for its brake pipe separation, is no longer this game's to hold; whichever game hosts it holds it as its last report says.");
			}
		}

		/// <summary>Called the moment this game's own train couples to another consist: a held absorbed consist loses
		/// its hold, and when it was the other part of the train's own separation, the train's hold comes off — at
		/// once when it stands, otherwise once it stands.</summary>
		internal static void Coupled(TrainBase train, TrainBase absorbed)
		{
			if (train == null || absorbed == null) return;
			Held held = Parts.FirstOrDefault(p => ReferenceEquals(p.Train, absorbed));
			int absorbedId = ConsistChanges.AdoptedIdOf(absorbed);    // the id this game held the absorbed train under
			Held body = Parts.FirstOrDefault(p => ReferenceEquals(p.Train, train));
			bool partners = body != null && ((body.Partner == absorbed) || (absorbedId >= 0 && body.PartnerId == absorbedId))
				|| held != null && ReferenceEquals(held.Partner, train);
			if (held != null)
			{
				Parts.Remove(held);
				absorbed.MultiplayerSeparationHold = false;
			}
			if (held != null || body != null)
				Program.FileSystem.AppendToLogFile(
					"multiplayer: brake pipe separation: the player's train coupled to " +
					(absorbedId >= 0 ? "detached consist " + absorbedId : "cars") +
					(partners
						? ", the other part of its separation: the pipe is closed."
						: ", which are not the other part of its separation: it stays as it was."));
			if (held == null && body == null) return;
			MultiplayerTestMetrics.Emit("separation_recoupled",
				("absorbedId", absorbedId), ("partners", partners),
				("absorbedWasHeld", held != null), ("trainHeld", body != null),
				("speed", train.CurrentSpeed));
			if (body == null || !partners) return;
			if (Math.Abs(train.CurrentSpeed) <= 0.05)
				Lift(body, "the recoupling closed its brake pipe");
			else
			{
				body.LiftWhenStanding = true;
				Program.FileSystem.AppendToLogFile(
					"multiplayer: brake pipe separation: the player's train coupled to its other part at " + Kph(train.CurrentSpeed) +
					" km/h; the pipe is closed, and the hold comes off once it stands.");
			}
		}

		/// <summary>Called from a dispatcher's Brake Pipe Recovery order: takes the hold off the train that order names
		/// — or the player's own train when the id is negative — unless the recovery is refused.</summary>
		/// <param name="clientId">The hold's train's server id, or a negative value for the player's own.</param>
		/// <param name="dispatcherName">The dispatcher's player name.</param>
		/// <returns><c>null</c> when the hold was lifted; otherwise why the recovery was refused.</returns>
		internal static string Recover(int clientId, string dispatcherName)
		{
			string by = PlayerName.Attribution(dispatcherName);
			Held held;
			if (clientId < 0)
			{
				held = Parts.FirstOrDefault(p => p.Own);
			}
			else held = Parts.FirstOrDefault(p => p.Id == clientId) ??
				(clientId == Program.Connection?.Data?.ID ? Parts.FirstOrDefault(p => p.Own) : null);
			string refused = held == null
				? "There is no open brake pipe separation on that train."
				: BrakePipeSeparation.RecoveryRefusal(true, held.Train.CurrentSpeed, held.Detached, held.Own && BrakesUnrestorable(held.Train));
			if (refused != null)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: a Brake Pipe Recovery of " + (held != null ? Of(held) : clientId < 0 ? "the player's train" : "train " + clientId) + " by " + Named(by) + " is refused here: " + refused);
				MultiplayerTestMetrics.Emit("separation_recovery_refused",
					("id", clientId), ("by", by), ("reason", refused),
					("speed", held != null ? held.Train.CurrentSpeed : double.NaN));
				return refused;
			}
			string meaning = BrakePipeSeparation.RecoveryMeaning(held.Detached);
			Lift(held, "recovered by " + Named(by) + " (" + meaning + ")");
			if (held.Own)
				MultiplayerMessages.ShowUntilMovingOrFor(BrakePipeSeparation.RecoveredMessage(by), MessageColor.Green);
			MultiplayerTestMetrics.Emit("separation_recovered",
				("id", held.Id), ("part", held.Own ? "remaining" : "detached"),
				("by", by), ("meaning", meaning),
				("emergencyDriver", held.Train.Handles.EmergencyBrake.Driver), ("speed", held.Train.CurrentSpeed));
			return null;
		}

		/// <summary>Called when the server has given a held train a controller: lifts this game's hold on it,
		/// unless the same rules as a Brake Pipe Recovery refuse it, or its braking cannot be restored.</summary>
		/// <returns><c>null</c> when nothing was held or the hold was lifted; otherwise why it was not.</returns>
		internal static string TakenOver(int clientId, TrainBase train, string dispatcherName, string controller)
		{
			Held held = Parts.FirstOrDefault(p => ReferenceEquals(p.Train, train)) ?? Parts.FirstOrDefault(p => p.Id == clientId && !p.Own);
			if (held == null)
			{
				if (train != null) train.MultiplayerSeparationHold = false;   // even a flag with nothing of this game's behind it to lift
				return null;
			}
			string by = PlayerName.Attribution(dispatcherName);
			string refused = BrakePipeSeparation.RecoveryRefusal(true, held.Train.CurrentSpeed, held.Detached,
					held.Detached && BrakesUnrestorable(held.Train))
				?? (BrakesUnrestorable(held.Train)
					? "Its braking cannot be initialized: every car of it is on an automatic air brake and none can recharge the brake pipe. Recouple it instead."
					: null);
			if (refused != null)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: the takeover of " + Of(held) + " by " + Named(by) +
					" cannot lift its brake pipe separation's hold here: " + refused);
				MultiplayerTestMetrics.Emit("separation_takeover_refused",
					("id", clientId), ("by", by), ("reason", refused),
					("speed", held.Train.CurrentSpeed));
				return refused;
			}
			Lift(held, "taken over by the " + controller + " as " + Named(by) + " asked, the server having verified it");
			MultiplayerTestMetrics.Emit("separation_taken_over",
				("id", clientId), ("by", by), ("controller", controller),
				("speed", held.Train.CurrentSpeed));
			return null;
		}

		/// <summary>Takes the hold off and, for the player's own train, reinstates this client's own say over it — while
		/// the emergency brake itself stays applied by the handle, the way it was put on.</summary>
		private static void Lift(Held held, string why)
		{
			Parts.Remove(held);
			TrainBase train = held.Train;
			if (train == null) return;
			train.MultiplayerSeparationHold = false;
			if (held.Own)
			{
				train.MultiplayerAwaitingNeutral = true;
				TrainPositionSender.NeedToUpdateForNewOperator = true;
			}
			Program.FileSystem.AppendToLogFile("multiplayer: brake pipe separation of " + Of(held) + " resolved: " + why + ". Emergency brake " +
				(train.Handles.EmergencyBrake.Driver ? "still applied by its handle" : "handle off") + ", at " + Metres(train.FrontCarTrackPosition) + " m.");
			MultiplayerTestMetrics.Emit("separation_hold_off",
				("id", held.Id), ("part", held.Own ? "remaining" : (held.Detached ? "detached" : "other")),
				("why", why), ("speed", train.CurrentSpeed),
				("emergencyDriver", train.Handles.EmergencyBrake.Driver));
		}

		/// <summary>Which half of a parting a held train is, for the log.</summary>
		private static string Of(Held held)
		{
			if (held.Own) return "the player's train";
			if (held.Id >= 0) return (held.Detached ? "detached consist " : "train ") + held.Id;
			return "the cars cut off";
		}

		/// <summary>A dispatcher's name, quoted, for the log.</summary>
		private static string Named(string dispatcher)
			=> !string.IsNullOrEmpty(dispatcher) ? "'" + dispatcher + "'" : "a dispatcher";

		//	Metres, kilometres per hour: what this game's own readings say everywhere else.
		private static string Kph(double speed) => (Math.Abs(speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture);
		private static string Metres(double position) => position.ToString("0.0", CultureInfo.InvariantCulture);
	}
}
