using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OpenBveApi.Colors;
using OpenBveApi.Hosts;
using OpenBveApi.Interface;
using static OpenBveApi.Interface.Translations;
using OpenBveApi.Runtime;
using OpenTK.Input;
using LibRender2.Texts;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using TrainManager;
using TrainManager.BrakeSystems;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer {
	/// <summary>en: The Consist Cut panel: the consist, the pieces a cut would make, the end
	/// valves, the couplings, the brake pressures of every car and the cabs, with the actions
	/// that work them.</summary>
	internal static class ConsistCutPanel {
		internal static bool IsOpen { get; private set; }
		internal static bool Previewing { get; private set; }

		private static int chosenFront = -1, chosenRear = -1;
		private static int lastCameraHead = int.MinValue;    // the head car for which the chosen cut last tracked the camera

		internal enum Tone { Muted, Good, Warning, Bad }
		private static string message = string.Empty;
		private static Tone messageTone = Tone.Muted;
		private static DateTime messageAt = DateTime.MinValue;
		private const double MessageSeconds = 8.0;

		/// <summary>en: A valve question awaiting the server's verdict, and what to say when
		/// it comes back granted.</summary>
		private static int pendingRequest;
		private static string pendingAsking = string.Empty, pendingWhat = string.Empty;

		/// <summary>en: The hit rectangles of the panel as last drawn.</summary>
		internal static RadioOverlay.HitRect PanelRect, CloseRect, FrontRect, RearRect, FacingRect, LeftRect, RightRect, PreviewRect, CutRect, BackRect, TugRect, CabChangeRect;
		internal static readonly List<KeyValuePair<int, RadioOverlay.HitRect>> JointRects = new List<KeyValuePair<int, RadioOverlay.HitRect>>();
		internal static readonly List<KeyValuePair<int, RadioOverlay.HitRect>> CabRects = new List<KeyValuePair<int, RadioOverlay.HitRect>>();
		private static int chosenCab = -1;    // the cab chosen from the list, by its CarKey

		/// <summary>en: Leaving the session behind: the panel is shut, and the last notice and
		/// any pending question are forgotten.</summary>
		internal static void Reset() {
			Close(false);
			message = string.Empty; messageAt = DateTime.MinValue;
			pendingRequest = 0; pendingAsking = pendingWhat = string.Empty;
			CarNumberLabels.Reset();
		}

		internal static void Toggle() {
			if (IsOpen) Close(true); else Open();
		}

		/// <summary>en: Opens the panel in a multiplayer session with a train, or says why not.</summary>
		internal static bool Open() {
			if (!ConsistControls.InSession || TrainManagerBase.PlayerTrain?.Cars == null) {
				MultiplayerMessages.Show("The Consist Cut panel is for multiplayer sessions.", MessageColor.Orange);
				return false;
			}
			IsOpen = true; Previewing = false;
			chosenFront = chosenRear = -1; lastCameraHead = int.MinValue;
			message = string.Empty;
			Program.FileSystem.AppendToLogFile("multiplayer: the Uncoupling & Brake System panel is open.");
			return true;
		}

		internal static void Close(bool said) {
			if (!IsOpen) return;
			IsOpen = false; Previewing = false;
			CloseRect = FrontRect = RearRect = FacingRect = LeftRect = RightRect = PreviewRect = CutRect = BackRect = TugRect = CabChangeRect = default(RadioOverlay.HitRect);
			PanelRect = default(RadioOverlay.HitRect);
			JointRects.Clear();
			CabRects.Clear();
			chosenCab = -1;
			if (said) Program.FileSystem.AppendToLogFile("multiplayer: the Uncoupling & Brake System panel is shut.");
			MultiplayerTestMetrics.Emit("consist_panel_closed");
		}

		/// <summary>en: Takes the server's answer to a pending valve question once it arrives.</summary>
		internal static void Update() {
			if (pendingRequest != 0) {
				var answer = ConsistControls.AnswerTo(pendingRequest);
				if (answer != null) {
					pendingRequest = 0;
					if (answer.Done) {
						Say(pendingWhat, Tone.Good);
						if (!IsOpen) MultiplayerMessages.ShowBriefly(pendingWhat, MessageColor.Green);
					} else Say(answer.Refusal, Tone.Warning);
				}
			}
		}

		internal static bool Exterior {
			get { return Program.Renderer.Camera.CurrentMode == CameraViewMode.ExteriorWalk; }
		}

		internal static View Build() {
			var view = new View();
			var own = TrainManagerBase.PlayerTrain;
			int ownId = Program.Connection?.Data?.ID ?? -1;
			var controls = ConsistControls.RecordOf(ownId);
			int[] header = own?.Cars == null ? null : ConsistChanges.MapOf(own);
			view.Layout = ConsistCutLayout.Of(header, ConsistControls.HeadsOf(own), ConsistControls.PermanentLinksOf(own), i => ConsistControls.CarLabel(own, i), controls);
			view.Model = ConsistCutLayout.ShortModel(own?.TrainFolder);
			view.LengthText = ConsistCutLayout.LengthText(view.Layout.Cars.Count, LengthOf(own));
			view.Front = controls.Valve(ConsistEnd.Front);
			view.Rear = controls.Valve(ConsistEnd.Rear);
			view.Monitor = BrakeMonitor.Of(view.Layout, BrakePieces(own), view.Front, view.Rear);
			view.Speed = own?.CurrentSpeed ?? 0.0;
			view.Standing = Math.Abs(view.Speed) < 0.5 / 3.6;
			view.Exterior = Exterior;
			view.CameraCar = view.Exterior && own != null ? view.Layout.CarAt(own.CameraCar) : -1;
			view.Previewing = Previewing;

			int remembered = view.Layout.Find(chosenFront, chosenRear);
			view.Selected = remembered >= 0 ? remembered : view.Layout.DefaultJoint();
			FollowCamera(view, header);
			var joint = view.Selected >= 0 ? view.Layout.Joints[view.Selected] : null;
			if (joint != null) {
				view.CutText = ConsistCutLayout.CutBetween(joint.FrontLabel, joint.RearLabel);
				view.FrontCars = ConsistCutLayout.CarsText(view.Layout.Cars[0].Label, joint.FrontLabel);
				view.RearCars = ConsistCutLayout.CarsText(joint.RearLabel, view.Layout.Cars[view.Layout.Cars.Count - 1].Label);
				double frontLength, rearLength;
				SectionLengths(own, joint.Index, out frontLength, out rearLength);
				view.FrontPreview = ConsistCutLayout.PreviewSection("Front section", view.Selected + 1, view.Layout.Cars[0].Label, joint.FrontLabel, frontLength);
				view.RearPreview = ConsistCutLayout.PreviewSection("Rear section", view.Layout.Cars.Count - view.Selected - 1, joint.RearLabel, view.Layout.Cars[view.Layout.Cars.Count - 1].Label, rearLength);
				view.AfterCut = ConsistCutLayout.AfterTheCut(own != null && own.DriverCar > joint.Index);
				bool authorized = view.Selected == view.Layout.AuthorizedJoint;
				view.Authorization = ConsistCutLayout.AuthorizationText(authorized, controls.SplitBy, MultiplayerUncouplingGate.Restricted, MultiplayerUncouplingGate.AllowUncouple);
				view.AuthorizationTone = authorized || !MultiplayerUncouplingGate.Restricted || MultiplayerUncouplingGate.AllowUncouple ? Tone.Good : Tone.Warning;
			}
			if (view.Layout.AuthorizedJoint >= 0)
				view.SplitText = ConsistCutLayout.SplitText(view.Layout.Joints[view.Layout.AuthorizedJoint].FrontLabel, controls.SplitBy);

			view.CutRefusal = CutRefusal(own, view, joint) ?? string.Empty;
			view.CanCut = view.CutRefusal.Length == 0;

			// The facing end valve can be worked whenever a foreign consist stands close enough.
			var facing = own?.Cars == null ? null : ConsistControls.FindFacing(own, -1, null);
			if (facing != null && facing.Gap <= 25.0) {
				view.Facing = new FacingView {
					Name = facing.Name, Id = facing.Id, OwnEnd = facing.OwnEnd, OtherEnd = facing.OtherEnd,
					Gap = Math.Max(0.0, facing.Gap), Valve = ConsistControls.RecordOf(facing.Id).Valve(facing.OtherEnd)
				};
			}

			Couplings(own, ownId, view);
			Adapters(view);
			Cabs(own, view);
			// A question in flight outranks the notice it will be answered with.
			if (pendingRequest != 0) { view.Message = pendingAsking; view.MessageTone = Tone.Muted; }
			else if (message.Length > 0 && (DateTime.UtcNow - messageAt).TotalSeconds <= MessageSeconds) {
				view.Message = message; view.MessageTone = messageTone;
			}
			return view;
		}

		private static void Couplings(TrainBase own, int ownId, View view) {
			// The couplings the server knows in our own train, and whether each has been verified.
			foreach (var failure in CouplerFailures.JointsOf(ownId)) {
				int at = CouplerFailures.IndexOf(own, failure);
				if (at < 0) continue;
				int joint = view.Layout.Joints.FindIndex(j => j.Index == at);
				view.Couplings.Add(new CouplingView { Joint = joint, FrontCar = failure.FrontCar, RearCar = failure.RearCar, Verified = failure.State == CouplerJointState.Verified });
			}
			view.TugRefusal = CouplerFailures.TugRefusal(out CouplerJointData _) ?? string.Empty;
			view.CanTug = view.TugRefusal.Length == 0;

			// One line a driver can act on: the tug test running or just done, the coupling not yet
			// proven, a separation, or the couplings verified.
			var unverifiedLast = view.Couplings.LastOrDefault(c => !c.Verified);
			var separation = CouplerFailures.SeparationOf(ownId);
			string tug = KeyName(Command.TugTest, "TUG_TEST");
			if (CouplerFailures.TugRunning) {
				view.CouplingText = CouplerFailures.TugProgress();
				view.CouplingTone = Tone.Warning;
			} else if (CouplerFailures.LastTugText.Length > 0 && (DateTime.UtcNow - CouplerFailures.LastTugAt).TotalSeconds <= MessageSeconds) {
				view.CouplingText = CouplerFailures.LastTugText;
				view.CouplingTone = CouplerFailures.LastTugPassed ? Tone.Good : Tone.Warning;
			} else if (unverifiedLast != null) {
				view.CouplingText = $"COUPLING {unverifiedLast.FrontCar}|{unverifiedLast.RearCar}: UNVERIFIED — make a tug test ({tug})";
				view.CouplingTone = Tone.Warning;
			} else if (separation != null && separation.ResolvedUnixMs == 0) {
				view.CouplingText = $"SEPARATED {separation.FrontCar}|{separation.RearCar}: secure both sections, recouple, then a new tug test";
				view.CouplingTone = Tone.Bad;
			} else if (view.Couplings.Count > 0) {
				view.CouplingText = "COUPLINGS VERIFIED: " + string.Join(", ", view.Couplings.Select(c => c.FrontCar + "|" + c.RearCar));
				view.CouplingTone = Tone.Good;
			} else {
				view.CouplingText = "No coupling to verify: a tug test follows a Connect.";
				view.CouplingTone = Tone.Muted;
			}
		}

		private static void Adapters(View view) {
			long now = MultiplayerClock.NowUnixMs;
			var front = CouplerAdapters.OwnEnd(ConsistEnd.Front);
			var rear = CouplerAdapters.OwnEnd(ConsistEnd.Rear);
			view.FrontAdapter = CouplerAdapters.EndLine(front, now);
			view.RearAdapter = CouplerAdapters.EndLine(rear, now);
			view.FrontAdapterTone = AdapterTone(front);
			view.RearAdapterTone = AdapterTone(rear);
			view.FrontBlocked = front?.Blocked ?? string.Empty;
			view.RearBlocked = rear?.Blocked ?? string.Empty;
		}

		private static Tone AdapterTone(CouplerEndStatusData status) {
			if (status == null || status.FacingId < 0 && status.Pending == CouplerAdapterAction.None && status.Adapter == CouplerAdapterDisplay.NotInstalled) return Tone.Muted;
			if (status.Pending != CouplerAdapterAction.None || status.Connection == EndConnectionStatus.Blocked) return Tone.Warning;
			return status.Connection == EndConnectionStatus.Ready ? Tone.Good : Tone.Muted;
		}

		/// <summary>en: Presses for a tug test, first saying why it cannot start when it cannot.</summary>
		internal static void Tug() {
			string refusal = CouplerFailures.TugRefusal(out _);
			if (refusal != null) Say(refusal, Tone.Warning);
			CouplerFailures.TugPressed();
		}

		/// <summary>en: The chosen cut follows the head car the exterior camera is at — only when
		/// the chosen joint is neither the authorized one nor beside the camera car, and only once
		/// per change of head car, so steady camera movement does not fight the handler's own
		/// stepping.</summary>
		private static void FollowCamera(View view, int[] map) {
			int head = view.CameraCar >= 0 && map != null ? ConsistCars.IndexOf(map[view.Layout.Cars[view.CameraCar].FirstIndex]) : -1;
			if (head == lastCameraHead) return;
			lastCameraHead = head;
			if (view.CameraCar < 0 || view.Selected < 0) return;
			bool authorized = view.Selected == view.Layout.AuthorizedJoint;
			bool reaches = view.Selected == view.CameraCar || view.Selected == view.CameraCar - 1;
			if (authorized || reaches) return;
			int follow = view.Layout.FollowCamera(view.CameraCar);
			if (follow < 0) return;
			view.Selected = follow;
			chosenFront = view.Layout.Joints[follow].FrontCar;
			chosenRear = view.Layout.Joints[follow].RearCar;
		}

		private static string CutRefusal(TrainBase own, View view, ConsistCutJoint joint) {
			if (!ConsistControls.InSession || own?.Cars == null) return "The Consist Cut panel is for multiplayer sessions.";
			if (joint == null) return "Nothing to cut: the train is one car.";
			if (!view.Standing) return ConsistCutLayout.CutMoving(view.Speed);
			if (MultiplayerUncouplingGate.FeatureDisabled) return "Uncoupling has been disabled by the dispatcher";
			// A train held for its separated brake pipe cannot be uncoupled until it is recovered or recoupled.
			if (SeparationHolds.IsHeld(own)) return "Brake pipe separated — EMG held: the train is held for its brake pipe separation; recover or recouple it first.";
			string exterior = view.Layout.CameraRefusal(view.Exterior, view.CameraCar, view.Selected);
			if (exterior != null) return exterior;
			return joint.Index + 1 >= own.Cars.Length || !own.Cars[joint.Index].Coupler.CanUncouple
				? Translations.GetInterfaceString(HostApplication.OpenBve, new[] { "notification", "fixed_uncouple" }) : ConsistControls.CutRefusalText(own, joint.Index);
		}

		private static double LengthOf(TrainBase train) {
			if (train?.Cars == null || train.Cars.Length == 0) return double.NaN;
			double front, rear;
			ConsistControls.EndsOf(train, out front, out rear);
			return Math.Abs(front - rear);
		}

		/// <summary>en: The lengths of the two sections a cut at this joint would make: from each
		/// end of the train to the body end at the joint, each body end taken half the car's length
		/// from its centre.</summary>
		private static void SectionLengths(TrainBase train, int at, out double front, out double rear) {
			front = rear = double.NaN;
			if (train?.Cars == null || at < 0 || at + 1 >= train.Cars.Length) return;
			double frontEnd, rearEnd;
			ConsistControls.EndsOf(train, out frontEnd, out rearEnd);
			var frontCar = train.Cars[at];
			var rearCar = train.Cars[at + 1];
			double frontPivot = frontCar.RearAxle.Follower.TrackPosition - frontCar.RearAxle.Position;
			double rearPivot = rearCar.FrontAxle.Follower.TrackPosition - rearCar.FrontAxle.Position;
			double frontBodyEnd = frontPivot - 0.5 * frontCar.Length;
			double rearBodyEnd = rearPivot + 0.5 * rearCar.Length;
			front = Math.Abs(frontEnd - frontBodyEnd);
			rear = Math.Abs(rearBodyEnd - rearEnd);
		}

		/// <summary>en: The brake pressures of every car, front to rear, as each car's own brake
		/// reports them; a figure the car does not have is NaN.</summary>
		private static BrakePiece[] BrakePieces(TrainBase train) {
			if (train?.Cars == null) return new BrakePiece[0];
			var result = new BrakePiece[train.Cars.Length];
			for (int i = 0; i < result.Length; i++) {
				var car = train.Cars[i];
				var brake = car?.CarBrake;
				var air = brake as AirBrake;
				// The straight air pipe is shown only for the brakes that work one.
				bool straight = (brake is ElectromagneticStraightAirBrake || brake is ElectricCommandBrake) && air?.StraightAirPipe != null;
				bool compressor = brake != null && brake.BrakeType == BrakeType.AirCompressor && air?.Compressor != null;
				result[i] = new BrakePiece {
					// A car carries a cab when it has an interior, a driver's position, or is the driver's car.
					Cab = car != null && (car.HasInteriorView || car.CarSections.ContainsKey(LibRender2.Trains.CarSectionType.Interior) || car.Driver != OpenBveApi.Math.Vector3.Zero || i == train.DriverCar),
					MainReservoir = brake?.MainReservoir?.CurrentPressure ?? double.NaN,
					BrakePipe = brake?.BrakePipe?.CurrentPressure ?? double.NaN,
					BrakeCylinder = brake?.BrakeCylinder?.CurrentPressure ?? double.NaN,
					Compressor = compressor,
					CompressorRunning = compressor && air.Compressor.Running,
					StraightAir = straight ? air.StraightAirPipe.CurrentPressure : double.NaN,
				};
			}
			return result;
		}
		#region keyboard

		/// <summary>en: Left and Right step the chosen cut; Enter previews it, and performs the
		/// cut it previews; Escape goes back from the preview or shuts the panel; Tab works the
		/// end valve facing the nearest foreign consist; Up and Down choose a cab.</summary>

		internal static void MoveCut(int step) {
			var view = Build();
			int moved = view.Layout.Moved(view.Selected, step);
			if (moved < 0) return;
			chosenFront = view.Layout.Joints[moved].FrontCar;
			chosenRear = view.Layout.Joints[moved].RearCar;
		}

		/// <summary>en: A click on a joint's plate chooses that cut.</summary>
		private static void Choose(int joint) {
			var view = Build();
			if (joint < 0 || joint >= view.Layout.Joints.Count) return;
			chosenFront = view.Layout.Joints[joint].FrontCar;
			chosenRear = view.Layout.Joints[joint].RearCar;
		}

		internal static void SetPreview(bool on) {
			if (IsOpen) Previewing = on;
		}

		/// <summary>en: Performs the chosen cut: the cars on the far side of the joint from the
		/// driver's car are uncoupled.</summary>
		internal static bool Cut() {
			var view = Build();
			if (!view.CanCut) {
				Say(view.CutRefusal, Tone.Warning);
				Program.FileSystem.AppendToLogFile("multiplayer: Consist Cut refused: " + view.CutRefusal);
				MultiplayerTestMetrics.Emit("consist_panel_refused", ("reason", view.CutRefusal), ("cut", view.CutText));
				return false;
			}
			// The gate's own answer, at the moment of doing.
			if (MultiplayerUncouplingGate.Refuses()) return false;
			var own = TrainManagerBase.PlayerTrain;
			var joint = view.Layout.Joints[view.Selected];
			int before = own.Cars.Length;
			bool ahead = own.DriverCar > joint.Index;
			int carsOff = ahead ? view.Selected + 1 : view.Layout.Cars.Count - view.Selected - 1;
			if (ahead) own.Cars[joint.Index + 1].Uncouple(true, false);
			else own.Cars[joint.Index].Uncouple(false, true);
			string said = ConsistCutLayout.CutDone(joint.FrontLabel, carsOff);
			MultiplayerMessages.Show(said, MessageColor.White);
			Program.FileSystem.AppendToLogFile($"multiplayer: Consist Cut: {said} The joint behind piece {joint.Index + 1}, the cars {(ahead ? "ahead" : "behind")} cut off, from the exterior view of car {view.Layout.Cars[view.CameraCar].Label}; {view.Authorization}");
			MultiplayerTestMetrics.Emit("consist_panel_cut", ("front", joint.FrontLabel), ("rear", joint.RearLabel), ("at", joint.Index + 1), ("cutAhead", ahead), ("carsOff", carsOff), ("piecesBefore", before), ("piecesAfter", own.Cars.Length), ("authorization", view.Authorization), ("cameraCar", view.Layout.Cars[view.CameraCar].Label));
			Close(true);
			return true;
		}

		internal static void ToggleOwnValve(bool front) {
			if (!ConsistControls.InSession) {
				MultiplayerMessages.Show("The end valves are worked in multiplayer sessions: in single player, cars couple when they meet.", MessageColor.Orange);
				return;
			}
			var end = front ? ConsistEnd.Front : ConsistEnd.Rear;
			var current = ConsistControls.RecordOf(Program.Connection.Data.ID).Valve(end);
			bool open = !current.IsOpen;
			int request = ConsistControls.RequestOwnValve(end, open);
			if (request == 0) return;
			string valve = ConsistControlRules.ValveName(end).ToLowerInvariant() + " (" + ConsistControlRules.ValveCode(end) + ")";
			Pending(request, "Asking to " + (open ? "open" : "close") + " the " + valve + "…", Capital(valve) + (open ? " opened." : " closed."));
		}

		/// <summary>en: Works the end valve of the nearest foreign consist that faces one of our
		/// ends, asking the server first.</summary>
		internal static void ToggleFacingValve() {
			var view = Build();
			if (view.Facing == null) {
				Say("No cars stand within " + 25.0.ToString("0", CultureInfo.InvariantCulture) + " m of either end of your train.", Tone.Warning);
				return;
			}
			bool open = !view.Facing.Valve.IsOpen;
			int request = ConsistControls.RequestFacingValve(view.Facing.OwnEnd, open, out string refusal);
			if (request == 0) {
				Say(refusal, Tone.Warning);
				return;
			}
			string valve = ConsistControlRules.ValveName(view.Facing.OtherEnd).ToLowerInvariant() + " (" + ConsistControlRules.ValveCode(view.Facing.OtherEnd) + ") of " + view.Facing.Name;
			Pending(request, "Asking to " + (open ? "open" : "close") + " the " + valve + "…", Capital(valve) + (open ? " opened." : " closed."));
		}

		private static void Pending(int requestId, string asking, string done) {
			pendingRequest = requestId;
			pendingAsking = asking;
			pendingWhat = done;
		}

		private static string Capital(string text) { return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1); }

		private static void Say(string text, Tone tone) {
			message = text ?? string.Empty;
			messageTone = tone;
			messageAt = DateTime.UtcNow;
		}
		#endregion

		#region cabs

		/// <summary>en: The cabs of the train in train order, followed by the leading cabs of the
		/// other section's train, if there is one; then the cab chosen and what changing to it
		/// would say.</summary>
		private static void Cabs(TrainBase own, View view) {
			if (own?.Cars == null) return;
			foreach (var seat in own.CabSeats()) {
				view.Cabs.Add(new CabView {
					CarIndex = seat.CarIndex,
					CarKey = seat.CarKey,
					Label = ConsistControls.CarLabel(own, seat.CarIndex),
					Model = ConsistCutLayout.ShortModel(seat.TrainFolder),
					FacesDown = seat.FacesDown,
					Leading = seat.Leading,
					Active = seat.Active,
				});
			}
			// The leading cabs of the other section's train, marked with their section.
			int otherSection = CabSwitching.OtherSectionId();
			var otherBody = otherSection >= 0 ? ConsistControls.HostedTrain(Program.Connection, otherSection) : null;
			if (otherBody != null) {
				string section = "DC " + otherSection.ToString(CultureInfo.InvariantCulture);
				foreach (var seat in otherBody.CabSeats().Where(s => s.Leading)) {
					view.Cabs.Add(new CabView {
						CarIndex = seat.CarIndex,
						CarKey = seat.CarKey,
						Label = ConsistControls.CarLabel(otherBody, seat.CarIndex),
						Model = ConsistCutLayout.ShortModel(seat.TrainFolder),
						FacesDown = seat.FacesDown,
						Leading = true,
						SectionId = otherSection,
						Section = section,
					});
				}
			}
			// The remembered choice while it names a cab that is not the active one; otherwise the
			// first leading idle cab after the active one, or else the first leading idle cab.
			int remembered = view.Cabs.FindIndex(c => c.CarKey == chosenCab && !c.Active);
			if (remembered < 0) {
				int active = view.Cabs.FindIndex(c => c.Active);
				remembered = view.Cabs.FindIndex(c => c.Leading && !c.Active && view.Cabs.IndexOf(c) > active);
				if (remembered < 0) remembered = view.Cabs.FindIndex(c => c.Leading && !c.Active);
			}
			view.CabChosen = remembered;

			string change = KeyName(Command.CabChange, "CAB_CHANGE");
			var transfer = CabSwitching.Describe(own, true);
			string refusal = remembered < 0 ? null
				: view.Cabs[remembered].SectionId >= 0
					? transfer != null && transfer.SectionLock == SectionLockState.LockedByAiTfo ? transfer.SectionSwitching : null
					: own.CabSwitchRefusal(view.Cabs[remembered].CarIndex, "car " + view.Cabs[remembered].Label);
			view.CanChangeCab = remembered >= 0 && refusal == null && !CabSwitching.InHand;
			if (CabSwitching.InHand) {
				view.CabText = "CAB TRANSFER " + (transfer != null && transfer.Transfer == CabTransferState.Preparing ? "PENDING" : "IN PROGRESS") + ": " + (transfer?.TransferReason ?? string.Empty);
				view.CabTone = Tone.Warning;
			} else if (transfer != null && transfer.Transfer == CabTransferState.Refused && MultiplayerClock.NowUnixMs - transfer.TransferUnixMs <= MessageSeconds * 1000.0) {
				view.CabText = "CAB TRANSFER FAILED: " + transfer.TransferReason;
				view.CabTone = Tone.Bad;
			} else if (view.Cabs.Count == 0) {
				view.CabText = "No car of the train carries an operating cab in its own files.";
				view.CabTone = Tone.Muted;
			} else if (remembered < 0) {
				view.CabText = "No other cab at an end of the train to drive from.";
				view.CabTone = Tone.Muted;
			} else if (refusal != null) {
				view.CabText = refusal;
				view.CabTone = Tone.Warning;
			} else if (view.Cabs[remembered].SectionId >= 0) {
				view.CabText = "↑ / ↓  choose a cab     " + change + "  move into " + CabSwitching.SectionName(view.Cabs[remembered].SectionId) + ", car " + view.Cabs[remembered].Label + "'s cab (" + view.Cabs[remembered].Model + ")";
				view.CabTone = Tone.Good;
			} else {
				view.CabText = "↑ / ↓  choose a cab     " + change + "  change to car " + view.Cabs[remembered].Label + "'s cab (" + view.Cabs[remembered].Model + ")";
				view.CabTone = Tone.Good;
			}
		}

		internal static void MoveCab(int step) {
			var view = Build();
			// The order Build lists the idle cabs in is exactly what this walks, folded at both ends.
			var offered = view.Cabs.Where(c => c.Leading && !c.Active).ToList();
			if (offered.Count == 0) return;
			int at = view.CabChosen >= 0 ? offered.FindIndex(c => c.CarKey == view.Cabs[view.CabChosen].CarKey) : -1;
			at = at < 0 ? 0 : ((at + step) % offered.Count + offered.Count) % offered.Count;
			chosenCab = offered[at].CarKey;
		}

		/// <summary>en: Asks for the chosen cab: a cab in the other section through that section,
		/// a cab of this train through the cab switching of this train.</summary>
		internal static bool ChangeCab() {
			var view = Build();
			if (view.CabChosen < 0) {
				Say(view.CabText, Tone.Warning);
				return false;
			}
			var chosen = view.Cabs[view.CabChosen];
			if (chosen.SectionId >= 0) {
				string why = CabSwitching.RequestSection(chosen.SectionId, chosen.CarKey, ConsistControls.OwnName());
				Say(why ?? "Asking to move into " + CabSwitching.SectionName(chosen.SectionId) + ", car " + chosen.Label + "'s cab (" + chosen.Model + ").", why == null ? Tone.Good : Tone.Warning);
				chosenCab = -1;
				return true;
			}
			string accepted = CabSwitching.Request(TrainManagerBase.PlayerTrain, chosen.CarIndex, CabTransferTrigger.Panel, ConsistControls.OwnName(), null, null);
			Say(accepted ?? "Changing to car " + chosen.Label + "'s cab (" + chosen.Model + ").", accepted == null ? Tone.Good : Tone.Warning);
			chosenCab = -1;
			return true;
		}

		/// <summary>en: A touch of the panel's rectangles, taken at the point of the tap.
		/// Returns whether the panel owns the point.</summary>
		internal static bool TryHandleClick(int x, int y) {
			if (!IsOpen || !PanelRect.Contains(x, y)) return false;
			foreach (var pair in JointRects) if (pair.Value.Contains(x, y)) { Choose(pair.Key); return true; }
			foreach (var pair in CabRects) if (pair.Value.Contains(x, y)) { chosenCab = pair.Key; return true; }
			if (CabChangeRect.Contains(x, y)) ChangeCab();
			else if (CloseRect.Contains(x, y)) Close(true);
			else if (CutRect.Contains(x, y)) Cut();
			else if (BackRect.Contains(x, y)) SetPreview(false);
			else if (PreviewRect.Contains(x, y)) SetPreview(true);
			else if (LeftRect.Contains(x, y)) MoveCut(-1);
			else if (RightRect.Contains(x, y)) MoveCut(1);
			else if (FrontRect.Contains(x, y)) ToggleOwnValve(true);
			else if (RearRect.Contains(x, y)) ToggleOwnValve(false);
			else if (FacingRect.Contains(x, y)) ToggleFacingValve();
			else if (TugRect.Contains(x, y)) Tug();
			return true;
		}

		internal static bool HandleKey(Key key, bool modified) {
			if (!IsOpen || modified) return false;
			switch (key) {
				case Key.Left: MoveCut(-1); return true;
				case Key.Right: MoveCut(1); return true;
				case Key.Enter: case Key.KeypadEnter: if (Previewing) Cut(); else SetPreview(true); return true;
				case Key.Escape: if (Previewing) SetPreview(false); else Close(true); return true;
				case Key.Tab: ToggleFacingValve(); return true;
				case Key.Up: MoveCab(-1); return true;
				case Key.Down: MoveCab(1); return true;
			}
			return false;
		}
		#endregion

		#region display

		/// <summary>en: The key bound to a command, punctuation keys shown as their characters,
		/// or the fallback when none is bound.</summary>
		internal static string KeyName(Command command, string fallback) {
			string name = OperatingTimetableScreen.KeyName(command, null);
			if (string.IsNullOrEmpty(name)) return fallback;
			int plus = name.LastIndexOf('+');
			return name.Substring(0, plus + 1) + ShortKey(name.Substring(plus + 1));
		}

		private static string ShortKey(string key) {
			switch (key) {
				case "BracketLeft": case "LBracket": return "[";
				case "RBracket": case "BracketRight": return "]";
				case "Quote": return "'";
				case "Semicolon": return ";";
				case "Comma": return ",";
				case "Period": return ".";
				case "Slash": return "/";
				case "BackSlash": case "NonUSBackSlash": return "\\";
				case "Minus": return "-";
				case "Plus": return "=";
				case "Tilde": case "Grave": return "`";
				default: return key;
			}
		}

		/// <summary>One machine-readable line describing the panel's state, for the test metrics.</summary>
		internal static void Emit(string label) {
			var view = Build();
			MultiplayerTestMetrics.Emit("consist_panel",
				("label", label ?? string.Empty),
				("open", IsOpen),
				("model", view.Model),
				("length", view.LengthText),
				("cars", string.Join(",", view.Layout.Cars.Select(c => c.Label + (c.Links.Count > 0 ? "|" + c.Links.Count : string.Empty)))),
				("joints", view.Layout.Joints.Count),
				("selected", view.Selected),
				("cut", view.CutText),
				("frontCars", view.FrontCars),
				("rearCars", view.RearCars),
				("split", view.SplitText),
				("authorization", view.Authorization),
				("preview", view.Previewing),
				("frontPreview", view.FrontPreview),
				("rearPreview", view.RearPreview),
				("afterCut", view.AfterCut),
				("exterior", view.Exterior),
				("cameraCar", view.CameraCar >= 0 ? view.Layout.Cars[view.CameraCar].Label : string.Empty),
				("canCut", view.CanCut),
				("refusal", view.CutRefusal),
				("front", ConsistControlRules.StateWord(view.Front.Effective)),
				("frontHolder", ConsistCutLayout.ValveHolder(view.Front)),
				("rear", ConsistControlRules.StateWord(view.Rear.Effective)),
				("rearHolder", ConsistCutLayout.ValveHolder(view.Rear)),
				("facing", view.Facing == null ? string.Empty : view.Facing.Name + " " + ConsistControlRules.ValveCode(view.Facing.OtherEnd) + " " + ConsistControlRules.StateWord(view.Facing.Valve.Effective) + " " + view.Facing.Gap.ToString("0.0", CultureInfo.InvariantCulture) + " m"),
				("monitor", string.Join(";", view.Monitor.Cars.Select(c => c.Label + " " + (c.IsA ? "A" : "B") + " MR " + c.MrLeftPsi + "/" + c.MrRightPsi + " BC " + c.Truck1BcPsi + "/" + c.Truck2BcPsi + (c.HasCompressor ? (c.CompressorRunning ? " C running" : " C stopped") : string.Empty)))),
				("straightAir", view.Monitor.HasStraightAir),
				("labelsDrawn", CarNumberLabels.LastDrawn),
				("message", view.Message),
				("speed", view.Speed),
				("couplings", string.Join(";", view.Couplings.Select(c => c.FrontCar + "|" + c.RearCar + ":" + (c.Verified ? "Verified" : "Unverified") + "@" + c.Joint))),
				("coupling", view.CouplingText),
				("canTug", view.CanTug),
				("tugRefusal", view.TugRefusal),
				("frontAdapter", view.FrontAdapter),
				("rearAdapter", view.RearAdapter),
				("frontBlocked", view.FrontBlocked),
				("rearBlocked", view.RearBlocked),
				("cabs", string.Join(";", view.Cabs.Select(c => c.Label + " " + c.Model + (c.FacesDown ? " down" : " up") + (c.Leading ? " leading" : " inner") + (c.Active ? " active" : string.Empty)))),
				("cabChosen", view.CabChosen >= 0 ? view.Cabs[view.CabChosen].Label : string.Empty),
				("cab", view.CabText),
				("canChangeCab", view.CanChangeCab));
		}
		#endregion

		internal sealed class View {
			internal ConsistCutLayout Layout;
			internal BrakeMonitor Monitor;
			internal string Model = string.Empty, LengthText = string.Empty;
			internal int Selected = -1;
			internal string CutText = string.Empty, FrontCars = string.Empty, RearCars = string.Empty;
			internal string FrontPreview = string.Empty, RearPreview = string.Empty;
			internal string AfterCut = string.Empty, Authorization = string.Empty, SplitText = string.Empty;
			internal Tone AuthorizationTone = Tone.Muted;
			internal EndValveData Front, Rear;
			internal FacingView Facing;
			internal double Speed;
			internal bool Standing, Exterior, Previewing;
			internal int CameraCar = -1;
			internal string CutRefusal = string.Empty;
			internal bool CanCut;
			internal string Message = string.Empty;
			internal Tone MessageTone;
			internal readonly List<CouplingView> Couplings = new List<CouplingView>();
			internal string CouplingText = string.Empty;
			internal Tone CouplingTone;
			internal string FrontAdapter = string.Empty, RearAdapter = string.Empty;
			internal Tone FrontAdapterTone, RearAdapterTone;
			internal string FrontBlocked = string.Empty, RearBlocked = string.Empty;
			internal bool CanTug;
			internal string TugRefusal = string.Empty;
			internal readonly List<CabView> Cabs = new List<CabView>();
			internal int CabChosen = -1;
			internal string CabText = string.Empty;
			internal Tone CabTone;
			internal bool CanChangeCab;
		}

		internal sealed class CabView {
			internal int CarIndex, CarKey;
			internal string Label = string.Empty, Model = string.Empty;
			internal bool FacesDown, Leading, Active;
			internal int SectionId = -1;
			internal string Section = string.Empty;
		}

		/// <summary>en: One line per coupling the server knows in our own train: the two
		/// cars it joins and whether the coupling has been verified since.</summary>
		internal sealed class CouplingView {
			internal int Joint = -1;
			internal string FrontCar = string.Empty, RearCar = string.Empty;
			internal bool Verified;
		}

		internal sealed class FacingView {
			internal string Name = string.Empty;
			internal int Id;
			internal ConsistEnd OwnEnd, OtherEnd;
			internal double Gap;
			internal EndValveData Valve;
		}
	}
}
