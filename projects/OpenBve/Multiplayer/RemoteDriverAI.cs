/*
 * Drives a local copy of a train from the position, speed, rail, door and derailment reports of
 * another OpenBVE instance. Reports reach OnNetworkSample directly, or through Trigger while none
 * has been taken yet. The first report, and any report the motion model does not take as Steered,
 * places the cars outright; a Steered report only goes on to the rail-path check. Each Trigger
 * step pulls the latest report, mirrors derailment and doors, then either places the train again
 * or sets every car's speed from the motion model's step. The placedByReport flag is set by
 * placements and consumed once by the next Trigger, and sound events are suppressed around every
 * Place call.
 */
using System;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Trains;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The driver AI for a train controlled by another OpenBVE instance.
	/// </summary>
	internal class WebFollowerDriverAI : GeneralAI, IReportedDoorsAI
	{
		/// <summary>
		/// The train being driven; when it is null the constructor stops early and Trigger does
		/// nothing.
		/// </summary>
		private readonly TrainBase Train;

		/// <summary>The motion the train follows.</summary>
		private readonly RemoteTrainMotion motion = new RemoteTrainMotion();

		/// <summary>The doors' report in use.</summary>
		private global::Multiplayer.TrainData doorReport;

		/// <summary>Decides what the doors do from the reports.</summary>
		private readonly RemoteDoors doors = new RemoteDoors();

		/// <summary>
		/// Whether the train has been placed from a report yet.
		/// </summary>
		private bool hasInitialPlacement;

		/// <summary>
		/// Metres the train may be off the reported position before it is placed again.
		/// </summary>
		private const double PlacementSlackMetres = 0.25;

		/// <summary>Whether a report has been taken.</summary>
		private bool hasNetworkSample;

		/// <summary>When the train was last steered.</summary>
		private double lastSteeredAt = double.NaN;

		/// <summary>
		/// Whether the train was just placed from a report.
		/// </summary>
		private bool placedByReport;

		/// <summary>
		/// Seconds of stepped time since the last accepted report: reset to zero by each accepted
		/// report and increased by Trigger's elapsed time.
		/// </summary>
		private double timeSinceLastSample;

		/// <summary>
		/// Seconds without a step after which the train counts as frozen.
		/// </summary>
		private const double FrozenSeconds = 0.5;

		/// <summary>
		/// What the other operator said the speed was.
		/// </summary>
		private double lastReportedSpeed;

		/// <summary>Whether a report has been taken.</summary>
		internal bool HasReport => this.hasNetworkSample;

		/// <summary>The speed last reported from the other host, metres per second.</summary>
		internal double LastReportedSpeed => this.lastReportedSpeed;

		/// <summary>Seconds since the last report.</summary>
		internal double SecondsSinceLastReport => this.timeSinceLastSample;

		/// <summary>Whether the doors show open.</summary>
		internal bool DoorsShown => this.doors.Shown;

		/// <summary>
		/// With attachInPlace the train is taken over where it stands: only power goes to notch
		/// zero, and its current position and speed seed the motion. Otherwise the emergency brake
		/// is released and power and brake both go to notch zero, and placement waits for the first
		/// report.
		/// </summary>
		internal WebFollowerDriverAI(TrainBase train, bool attachInPlace = false)
		{
			this.Train = train;
			if (train == null)
			{
				return;
			}

			if (attachInPlace)
			{
				if (train.Handles.Power != null)
				{
					train.Handles.Power.ApplyState(0, false, false);
				}
				this.SeedFromTrain();
				return;
			}

			if (train.Handles.EmergencyBrake != null)
			{
				train.Handles.EmergencyBrake.Release();
			}

			if (train.Handles.Power != null)
			{
				train.Handles.Power.ApplyState(0, false, false);
			}

			if (train.Handles.Brake != null)
			{
				train.Handles.Brake.ApplyState(0, false, false);
			}
		}

		/// <summary>
		/// The simulated network time in seconds.
		/// </summary>
		private static double Now => MultiplayerClock.SimulatedUnixMs / 1000.0;

		/// <summary>
		/// The rate the local clock runs at, never below one.
		/// </summary>
		private static double LocalTimeFactor => MainLoop.TimeFactor < 1 ? 1 : MainLoop.TimeFactor;

		/// <summary>
		/// Used only to label traces and metrics; -1 when there is no connection.
		/// </summary>
		private int Id => Program.Connection?.GetTrainID(this.Train) ?? -1;

		/// <summary>
		/// Takes the starting point from a train that is already in the scene.
		/// </summary>
		private void SeedFromTrain()
		{
			// Without a front axle follower the train stays unseeded, so Trigger later feeds the
			// first report through OnNetworkSample instead.
			if (this.Train.Cars == null || this.Train.Cars.Length == 0 || this.Train.Cars[0]?.FrontAxle?.Follower == null)
			{
				return;
			}

			this.hasInitialPlacement = true;
			this.hasNetworkSample = true;
			double position = this.Train.Cars[0].FrontAxle.Follower.TrackPosition;
			// The motion keeps speeds scaled by LocalTimeFactor, which Trigger divides out again
			// before setting car speeds. At factor 5, a local 10 m/s is seeded as 50 and goes back
			// onto the cars as 10.
			this.motion.Seed(Now, position, this.Train.CurrentSpeed * LocalTimeFactor);
			this.lastReportedSpeed = this.Train.CurrentSpeed;
			this.timeSinceLastSample = 0;
			this.doorReport = Program.Connection?.GetTrainData(this.Train)?.TrainData;
			// Door timing starts from the report's sample time in seconds when a report with a
			// positive timestamp exists, and from the simulated clock otherwise.
			this.doors.Seed(this.doorReport != null && this.doorReport.SampledUnixMs > 0 ? this.doorReport.SampledUnixMs / 1000.0 : Now);
			if (this.Train.Cars != null)
			{
				foreach (CarBase car in this.Train.Cars)
				{
					if (car?.Doors != null)
					{
						foreach (Door door in car.Doors)
						{
							if (door != null)
							{
								// Clears any pending reopen and lock time on every door, so no
								// local door timing carries over into report-driven door work.
								door.AnticipatedReopen = false;
								door.DoorLockDuration = 0;
							}
						}
					}
				}
			}
			MultiplayerMotionTrace.Event(this.Id, "attach", position.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
			MultiplayerTestMetrics.Emit("remote_position_attached_in_place",
				("operatorId", this.Id),
				("position", position),
				("speed", this.Train.CurrentSpeed));
		}

		/// <summary>
		/// Takes a report of the remote train's position.
		/// </summary>
		internal void OnNetworkSample(TrainData sample)
		{
			if (sample == null || this.Train?.Cars == null || this.Train.Cars.Length == 0)
			{
				return;
			}
			// Take is given the precise clock beside the sample's own timestamp, while Placed is
			// given the simulated clock Now.
			double localNow = MultiplayerClock.PreciseNowUnixMs / 1000.0;
			double sampleSeconds = sample.SampledUnixMs / 1000.0;
			// First report: the train is placed outright when it has a front follower, and the
			// motion restarts from this sample. hasInitialPlacement is set even without a
			// follower, so later reports go through the normal Take path.
			if (!this.hasInitialPlacement)
			{
				if (this.Train.Cars[0]?.FrontAxle?.Follower != null)
				{
					using (SoundManager.SoundsBase.SuppressSoundEventsScope())
					{
						this.Place(sample);
					}
				}

				this.hasInitialPlacement = true;
				this.motion.Reset();
				this.motion.Take(sampleSeconds, localNow, sample.Position, sample.Speed,
					sample.TimeFactorActive, sample.TimeElapsed);
				this.motion.Placed(Now);
				// Makes the next Trigger place the train again if its error is above
				// PlacementSlackMetres.
				this.placedByReport = true;
				this.lastReportedSpeed = sample.Speed;
				this.timeSinceLastSample = 0;
				this.hasNetworkSample = true;
				MultiplayerTestMetrics.Emit("remote_position_initialized",
					("operatorId", this.Id),
					("position", sample.Position));
				return;
			}
			// The motion's latest position before this sample, kept for the size of a reported
			// jump.
			double previousPosition = this.motion.LatestPosition;
			RemoteTrainMotion.Taken taken = this.motion.Take(sampleSeconds, localNow, sample.Position, sample.Speed,
					sample.TimeFactorActive, sample.TimeElapsed);
			// A sample the motion returns as Old is dropped without changing any state, so
			// timeSinceLastSample keeps growing.
			if (taken == RemoteTrainMotion.Taken.Old)
			{
				return;
			}
			this.lastReportedSpeed = sample.Speed;
			this.timeSinceLastSample = 0;
			this.hasNetworkSample = true;
			// Any accepted result other than Steered counts as a jump, and the train is placed
			// directly at the report; Steered samples only go on to the rail-path check.
			if (taken != RemoteTrainMotion.Taken.Steered)
			{
				MultiplayerTestMetrics.Emit("remote_position_discontinuity",
					("operatorId", this.Id),
					("deltaMeters", sample.Position - previousPosition),
					("position", sample.Position));
				if (this.Train.Cars[0]?.FrontAxle?.Follower != null)
				{
					using (SoundManager.SoundsBase.SuppressSoundEventsScope())
					{
						this.Place(sample);
					}
				}
				this.motion.Placed(Now);
				this.placedByReport = true;
				return;
			}
			this.FollowRails(sample);
		}

		/// <summary>
		/// Places the train again after its consist has been rebuilt, and restarts its motion from the report.
		/// </summary>
		internal void ConsistReformed(TrainData sample)
		{
			// Unlike the first-report path in OnNetworkSample, this path requires a follower,
			// because placement here is unconditional.
			if (sample == null || this.Train?.Cars == null || this.Train.Cars.Length == 0 || this.Train.Cars[0]?.FrontAxle?.Follower == null)
			{
				return;
			}
			double localNow = MultiplayerClock.PreciseNowUnixMs / 1000.0;
			using (SoundManager.SoundsBase.SuppressSoundEventsScope())
			{
				this.Place(sample, "consist");
			}
			this.hasInitialPlacement = true;
			// Reset before Take, so no motion history from the old consist carries over.
			this.motion.Reset();
			this.motion.Take(sample.SampledUnixMs / 1000.0, localNow, sample.Position, sample.Speed,
				sample.TimeFactorActive, sample.TimeElapsed);
			this.motion.Placed(Now);
			this.placedByReport = true;
			this.lastReportedSpeed = sample.Speed;
			this.timeSinceLastSample = 0;
			this.hasNetworkSample = true;
			MultiplayerTestMetrics.Emit("remote_position_reformed",
				("operatorId", this.Id), ("position", sample.Position), ("cars", this.Train.Cars.Length));
		}

		/// <summary>
		/// Follows the rails the report names: adopts a new rail path, clears it, or places the train, as decided.
		/// </summary>
		private void FollowRails(TrainData sample)
		{
			// NaN means no car had followers on both axles, so the rail decision is skipped.
			this.CarBaseAxles(out double frontAxle, out double rearAxle);
			if (double.IsNaN(frontAxle))
			{
				return;
			}

			// The report's rear is its position minus the occupied span. When the report gives no
			// positive span, the local axle spread is used instead. For example, local axles at
			// 1200 and 1050 give 150, and a report at 1300 then has its rear at 1150.
			double occupiedSpan = sample.OccupiedSpan > 0 ? sample.OccupiedSpan : Math.Abs(frontAxle - rearAxle);
			RemoteRailChange.Decision decision = RemoteRailChange.Decide(
				this.Train.MultiplayerRailPath, global::TrainManager.TrainManagerBase.RailConnections,
				sample.FrontRail, sample.RearRail, sample.Position, sample.Position - occupiedSpan,
				this.Train.FrontRail, this.Train.RearRail, frontAxle, rearAxle, out RailPath newPath);
			if (decision != RemoteRailChange.Decision.Same)
			{
				MultiplayerTestMetrics.Emit("remote_rail_decision",
					("operatorId", this.Id), ("decision", decision.ToString()),
					("reportRails", sample.FrontRail + "/" + sample.RearRail),
					("reportFront", sample.Position), ("reportRear", sample.Position - occupiedSpan),
					("copyRails", this.Train.FrontRail + "/" + this.Train.RearRail),
					("copyFront", frontAxle), ("copyRear", rearAxle), ("path", newPath?.ToString() ?? string.Empty));
			}
			switch (decision)
			{
				case RemoteRailChange.Decision.NewPath:
					// NewPath stores the chosen path on the train, where it stays until a later
					// ClearPath decision nulls it.
					this.Train.MultiplayerRailPath = newPath;
					MultiplayerMotionTrace.Event(this.Id, "path", newPath + " for rails " + sample.FrontRail + "/" + sample.RearRail + " from " + this.Train.FrontRail + "/" + this.Train.RearRail);
					Program.FileSystem.AppendToLogFile("multiplayer: remote train " + this.Id + " goes across by " + newPath + ", as its report on Tracks " + sample.FrontRail + "/" + sample.RearRail + " says, from Tracks " + this.Train.FrontRail + "/" + this.Train.RearRail + " here.", true);
					break;
				case RemoteRailChange.Decision.ClearPath:
					this.Train.MultiplayerRailPath = null;
					break;
				// Place puts the train on the reported rails and sets placedByReport, so the next
				// Trigger also enforces the slack.
				case RemoteRailChange.Decision.Place:
					using (SoundManager.SoundsBase.SuppressSoundEventsScope())
					{
						this.Place(sample);
					}
					this.motion.Placed(Now);
					this.placedByReport = true;
					break;
			}
		}

		/// <summary>
		/// The foremost and rearmost axle positions over the consist's Cars, NaN without a follower to ask.
		/// </summary>
		private void CarBaseAxles(out double front, out double rear)
		{
			// Both bounds start as NaN, so the first car with both followers sets them. Each car
			// adds the larger and smaller of its two axles, so car orientation does not matter.
			front = double.NaN;
			rear = double.NaN;
			foreach (CarBase car in this.Train.Cars)
			{
				if (car?.FrontAxle?.Follower == null || car.RearAxle?.Follower == null)
				{
					continue;
				}
				double a = car.FrontAxle.Follower.TrackPosition;
				double b = car.RearAxle.Follower.TrackPosition;
				front = double.IsNaN(front) ? Math.Max(a, b) : Math.Max(front, Math.Max(a, b));
				rear = double.IsNaN(rear) ? Math.Min(a, b) : Math.Min(rear, Math.Min(a, b));
			}
		}

		public override void Trigger(double TimeElapsed)
		{
			// Steps of zero time or of more than 1000 seconds are skipped entirely.
			if (TimeElapsed == 0 || TimeElapsed > 1000.0)
			{
				return;
			}

			if (this.Train?.Cars == null || this.Train.Cars.Length == 0 || this.Train.Cars[0] == null)
			{
				return;
			}

			CarRailTrace.Sample("copy", this.Id, this.Train);
			// The latest report for this train is read from the connection on every step; without
			// it, or without its TrainData, the step does nothing.
			global::Multiplayer.AllData snapshot = Program.Connection.GetTrainData(this.Train);
			if (snapshot == null)
			{
				return;
			}

			global::Multiplayer.TrainData trainData = snapshot.TrainData;
			if (trainData == null)
			{
				return;
			}

			if (this.Train.Cars[0].FrontAxle?.Follower == null)
			{
				return;
			}

			// Derailment is mirrored before the first-report check, so it applies even on the step
			// that takes the first report.
			this.ApplyDerailedState(trainData, TimeElapsed);
			// Until a report has been taken, the current one goes through OnNetworkSample; the
			// step stops if it still was not taken.
			if (!this.hasNetworkSample)
			{
				this.OnNetworkSample(trainData);
				if (!this.hasNetworkSample)
				{
					return;
				}
			}

			this.FollowDoors(trainData);

			this.timeSinceLastSample += TimeElapsed;
			double localNow = Now;
			double localPosition = this.Train.Cars[0].FrontAxle.Follower.TrackPosition;
			// The local front axle's distance from the motion's reference at the simulated now;
			// its sign is weighed against the reference velocity below.
			double error = this.motion.ErrorAt(localNow, localPosition);
			// Read and cleared together, so a report placement forces at most one check.
			bool forcePlacement = this.placedByReport;
			this.placedByReport = false;
			// Frozen means more simulated time passed since the last step than this step's elapsed
			// time, scaled by the local factor, plus FrozenSeconds. At factor 1, a step of 0.016 s
			// after a 0.6 s gap gives 0.6 > 0.516, so the train counts as frozen. The first step,
			// with NaN, never does.
			bool frozen = !double.IsNaN(this.lastSteeredAt)
				&& localNow - this.lastSteeredAt > (TimeElapsed / LocalTimeFactor) + FrozenSeconds;
			this.lastSteeredAt = localNow;
			this.motion.Reference(localNow, out double _, out double referenceVelocity, out _);
			// The error counted in the direction of travel. With reference velocity -3 and error
			// -0.4, the product is 0.4, which is above the 0.25 slack.
			bool behindReference = error * Math.Sign(referenceVelocity) > PlacementSlackMetres;
			// The train is placed when the error is at least 100 m, when a report placement just
			// happened and the error exceeds the slack, or when the train is frozen and behind by
			// more than the slack; otherwise the motion is stepped.
			if (Math.Abs(error) >= 100.0 || forcePlacement && Math.Abs(error) > PlacementSlackMetres || frozen && behindReference)
			{
				// Corrections that follow a report placement emit no correction metric.
				if (!forcePlacement)
				{
					MultiplayerTestMetrics.Emit("remote_position_corrected",
						("operatorId", this.Id),
						("errorMeters", error),
						("position", trainData.Position));
				}
				using (SoundManager.SoundsBase.SuppressSoundEventsScope())
				{
					// Targets the latest reported position plus the motion's placement offset at
					// now, with At shifting the report's rail ends by the same distance. The label
					// is chosen in order: place-now, then unfreeze, then catch-up.
					this.Place(At(trainData, this.motion.LatestPosition + this.motion.PlacementOffset(localNow)), forcePlacement ? "place-now" : frozen && behindReference ? "unfreeze" : "catch-up");
				}
				this.motion.Placed(localNow);
				this.ApplySpeedToConsist(this.motion.Speed / LocalTimeFactor);
			}
			else
			{
				// Step returns a speed in the motion's scale, which is divided by LocalTimeFactor
				// to give the car speed.
				this.ApplySpeedToConsist(this.motion.Step(localNow, localPosition) / LocalTimeFactor);
			}
		}

		/// <summary>
		/// Takes a new door report when one arrives, and works each side's doors as decided.
		/// </summary>
		private void FollowDoors(TrainData report)
		{
			double now = Now;
			// A door report is taken only when it differs from the one last taken; otherwise
			// Decide runs on the state already held.
			if (report != this.doorReport)
			{
				this.doorReport = report;
				this.doors.Take(report.LeftDoorPhase, report.RightDoorPhase, report.SampledUnixMs / 1000.0, MultiplayerClock.PreciseNowUnixMs / 1000.0);
			}
			// Side 0 is passed as the left side and side 1 as the right, matching the WorkDoors
			// calls below.
			this.doors.Decide(now, this.CommandedOpen(0), this.CommandedOpen(1), out RemoteDoorAction left, out RemoteDoorAction right);
			this.WorkDoors(true, left, report, now);
			this.WorkDoors(false, right, report, now);
		}

		/// <summary>
		/// Whether any car has the doors on the given side anticipated open.
		/// </summary>
		private bool CommandedOpen(int side)
		{
			foreach (CarBase car in this.Train.Cars)
			{
				// Cars whose door array is too short for the side, or whose door on that side is
				// null, are skipped.
				if (car?.Doors != null && car.Doors.Length > side && car.Doors[side] != null && car.Doors[side].AnticipatedOpen)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tries the decided action on one side's doors, and records the decision.
		/// </summary>
		private void WorkDoors(bool left, RemoteDoorAction action, TrainData report, double now)
		{
			if (action == RemoteDoorAction.None)
			{
				return;
			}
			// Correct sets both flags, Close sets only closing, and Reopen sets only reopening;
			// any other action passes both as false.
			bool closing = action == RemoteDoorAction.Close || action == RemoteDoorAction.Correct;
			bool reopening = action == RemoteDoorAction.Correct || action == RemoteDoorAction.Reopen;
			int sounds = this.Train.ReportedDoors(left, closing, reopening);
			DoorPhase phase = left ? report.LeftDoorPhase : report.RightDoorPhase;
			// Age in milliseconds from the simulated clock minus the sample time; NaN when the
			// report has no positive timestamp.
			double reportAge = report.SampledUnixMs > 0 ? now * 1000.0 - report.SampledUnixMs : double.NaN;
			MultiplayerMotionTrace.Event(this.Id, "doors", (left ? "left " : "right ") + action + " on " + phase + ", " + sounds + " sounds, report " + reportAge.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms old");
			MultiplayerTestMetrics.Emit("remote_doors",
				("operatorId", this.Id),
				("side", left ? "left" : "right"),
				("action", action.ToString()),
				("phase", phase.ToString()),
				("sounds", sounds),
				("reportAgeMs", reportAge),
				("stationIndex", this.Train.Station),
				("stationState", this.Train.StationState.ToString()),
				("position", this.Train.Cars[0]?.FrontAxle?.Follower?.TrackPosition ?? double.NaN),
				("rail", this.Train.FrontRail));
		}

		/// <summary>
		/// Produces a copy of the report shifted along the track to the given position.
		/// </summary>
		private static TrainData At(TrainData report, double position)
		{
			// Only the listed fields are copied, and both Rail0 ends move by the same shift as the
			// position. A report at 500 with Rail0Front 510, moved to 503, gives a Rail0Front of
			// 513.
			double shift = position - report.Position;
			return new TrainData
			{
				Position = position,
				TimeElapsed = report.TimeElapsed,
				Speed = report.Speed,
				SampledUnixMs = report.SampledUnixMs,
				IsDerailed = report.IsDerailed,
				DerailedCars = report.DerailedCars,
				NumberOfCars = report.NumberOfCars,
				OccupiedSpan = report.OccupiedSpan,
				ConsistLength = report.ConsistLength,
				FrontOverhang = report.FrontOverhang,
				CarLength = report.CarLength,
				FrontRail = report.FrontRail,
				RearRail = report.RearRail,
				Rail0Front = report.Rail0Front + shift,
				Rail0Rear = report.Rail0Rear + shift,
			};
		}

		/// <summary>
		/// Places the cars at the sample's position and records where they came from.
		/// </summary>
		private void Place(TrainData sample, string why = "place")
		{
			// Rails and the front position are captured before placement so the trace shows where
			// the train came from.
			int railsFrom = this.Train.FrontRail;
			int railsBack = this.Train.RearRail;
			double? positionFrom = this.Train.Cars[0]?.FrontAxle?.Follower?.TrackPosition;
			MultiplayerMotionTrace.Event(this.Id, why,
				sample.Position.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
				+ " from " + positionFrom.GetValueOrDefault(double.NaN).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
				+ " rails " + sample.FrontRail + "/" + sample.RearRail
				+ " from " + railsFrom + "/" + railsBack);
			this.Train.PlaceCarsFromNetworkPosition(sample);
			// A rail trace is emitted when the rails change or either reported rail is non-zero; a
			// placement that stays on rail 0 at both ends emits none.
			if (railsFrom != sample.FrontRail || railsBack != sample.RearRail || sample.FrontRail != 0 || sample.RearRail != 0)
			{
				RemoteTrainRails.Emit(this.Id, this.Train, "placed");
			}
		}

		/// <summary>
		/// Applies the speed to every car of the consist.
		/// </summary>
		private void ApplySpeedToConsist(double speed)
		{
			for (int i = 0; i < this.Train.Cars.Length; i++)
			{
				if (this.Train.Cars[i] != null)
				{
					this.Train.Cars[i].CurrentSpeed = speed;
				}
			}
		}

		/// <summary>
		/// Mirrors the report's derailment onto the local consist.
		/// </summary>
		private void ApplyDerailedState(TrainData trainData, double timeElapsed)
		{
			if (this.Train.Cars == null || this.Train.Cars.Length == 0)
			{
				return;
			}

			// A report that is not derailed re-rails the whole train when it is derailed locally.
			if (!trainData.IsDerailed)
			{
				if (this.Train.Derailed)
				{
					global::TrainManager.TrainManagerBase.UnderailTrain(this.Train);
				}

				return;
			}

			// A derailed report without a per-car list derails car 0 once, and only if the train
			// is not already derailed.
			if (trainData.DerailedCars == null || trainData.DerailedCars.Length == 0)
			{
				if (!this.Train.Derailed)
				{
					this.Train.Derail(0, timeElapsed);
				}

				return;
			}

			// Cars beyond the shorter of the two arrays are ignored, and cars are only derailed
			// here, never re-railed one by one.
			int count = Math.Min(this.Train.Cars.Length, trainData.DerailedCars.Length);
			for (int i = 0; i < count; i++)
			{
				if (trainData.DerailedCars[i] && !this.Train.Cars[i].Derailed)
				{
					this.Train.Derail(i, timeElapsed);
				}
			}
		}
	}
}
