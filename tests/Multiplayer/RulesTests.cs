using System.Collections.Generic;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Xunit;

namespace Tests.Multiplayer
{
	public class RulesTests
	{
		[Fact]
		public void CrossoverReservationHoldsItsStretchUntilReleased()
		{
			var book = new CrossoverReservationBook(() => 1000L);
			var request = new CrossoverReservationRequestData { TrainId = 4, ConnectionId = "c1", AreaRear = 100, AreaFront = 300, Fouling = 150, ReleasePosition = 320 };
			request.Signals.Add(new ProtectionSignalData { Section = 2, Position = 120, Aspect = ProtectionAspect.Caution, Extended = true });
			Assert.Null(book.Request(request, "TFO 4", out string refusal, out bool created));
			Assert.Equal("Only a red can be an Extended Red.", refusal);
			request.Signals[0].Aspect = ProtectionAspect.Red;
			CrossoverReservationData held = book.Request(request, "TFO 4", out refusal, out created);
			Assert.True(created);
			book.Request(request, "TFO 4", out refusal, out created);
			Assert.False(created);
			Assert.Contains("TFO 4's crossover protection", book.Refusal(200, 250, 9));
			Assert.Null(book.Refusal(200, 250, 4));
			Assert.Null(book.Refusal(400, 450, 9));
			Assert.True(book.DispatcherRelease(held.Id, "Dave").Released);
			Assert.Null(book.Refusal(200, 250, 9));
		}

		[Fact]
		public void CouplerValvesFollowTheAirPath()
		{
			var own = new CouplingSide { Name = "A", Valve = EndValveState.Open };
			var other = new CouplingSide { Name = "B" };
			var air = new CouplingVerdictData { Pneumatic = PneumaticCompatibility.Continuous };
			Assert.NotNull(CouplerAdapterRules.ValveRefusal(air, own, other));
			other.Valve = EndValveState.Open;
			Assert.Null(CouplerAdapterRules.ValveRefusal(air, own, other));
			Assert.Contains("vent the brake pipe", CouplerAdapterRules.ValveRefusal(new CouplingVerdictData { Pneumatic = PneumaticCompatibility.NoAirPath }, own, other));
			Assert.Equal(EndCompatibility.Unknown, CouplerAdapterRules.CompatibilityOf(null));
			Assert.Equal(EndCompatibility.Incompatible, CouplerAdapterRules.CompatibilityOf(new CouplingVerdictData { AdapterRequired = true }));
			Assert.Equal(EndCompatibility.AdapterRequired, CouplerAdapterRules.CompatibilityOf(new CouplingVerdictData { AdapterRequired = true, AdapterKey = "k" }));
			Assert.True(CouplerAdapterRules.SameFolder("R142/", "r142"));
			Assert.False(CouplerAdapterRules.SameFolder("R142", "R160"));
		}

		[Fact]
		public void SpawnNeedsARunOfRailAndAFreeSection()
		{
			var want = new SpawnFootprint(500, 380);
			var track = new SpawnTrack { RailExists = true, RunFrom = 400, RunTo = 900 };
			Assert.Null(SpawnRules.RailRunRefusal(want, SpawnRules.MainRail, default(SpawnTrack)));
			Assert.Contains("no Track 2", SpawnRules.RailRunRefusal(want, 2, default(SpawnTrack)));
			Assert.Contains("does not fit", SpawnRules.RailRunRefusal(want, 2, track));
			Assert.Null(SpawnRules.RailRunRefusal(new SpawnFootprint(500, 420), 2, track));
			var sections = new List<SpawnSection> { new SpawnSection { Index = 1 }, new SpawnSection { Index = 2, TrackPosition = 450, OccupiedBy = "Train 7" } };
			Assert.Contains("Train 7", SpawnRules.SectionRefusal(want, sections));
			Assert.Null(SpawnRules.SectionRefusal(new SpawnFootprint(400, 300), sections));
		}

		[Fact]
		public void UncoupleAndRecoupleMoveOnlyForward()
		{
			Assert.True(UncoupleRules.GameMayMove(UncoupleStatus.Secured, UncoupleStatus.Severing));
			Assert.False(UncoupleRules.GameMayMove(UncoupleStatus.Severing, UncoupleStatus.Secured));
			Assert.False(UncoupleRules.IsActive(UncoupleStatus.Completed));

			var book = new RecoupleBook(1L);
			RecoupleData r = book.Begin(new RecoupleData { RequesterId = 1, TargetId = 2 }, 5, 100L);
			Assert.Equal(RecoupleStatus.AwaitingAuthorization, r.Status);
			Assert.Null(book.Begin(new RecoupleData { RequesterId = 2, TargetId = 3 }, 5, 100L));
			Assert.Null(book.Authorize(r.Serial, "D", 200L, out string refusal));
			Assert.Contains("not yet been raised", refusal);
			var raised = new RecoupleData { Serial = r.Serial, RequesterId = 1 };
			raised.Conditions.Add(new RecoupleConditionData { Kind = RecoupleConditionKind.TargetSecured, State = RecoupleConditionState.Met });
			Assert.NotNull(book.Progress(5, raised, 300L, out refusal));
			Assert.Equal(RecoupleStatus.Approaching, book.Authorize(r.Serial, "D", 400L, out refusal).Status);
			Assert.Null(book.Progress(6, new RecoupleData { Serial = r.Serial, RequesterId = 1, Status = RecoupleStatus.CreepingToContact }, 500L, out refusal));
			Assert.NotNull(book.Progress(5, new RecoupleData { Serial = r.Serial, RequesterId = 1, Status = RecoupleStatus.CreepingToContact }, 500L, out refusal));
			Assert.Null(book.Progress(5, new RecoupleData { Serial = r.Serial, RequesterId = 1, Status = RecoupleStatus.Aligning }, 600L, out refusal));
			Assert.Equal(RecoupleStatus.Cancelled, book.Cancel(r.Serial, "D", 700L, out refusal).Status);
			Assert.Null(book.Cancel(r.Serial, "D", 800L, out refusal));
		}

		[Fact]
		public void TakeoverIsOneAtATimeAndNeedsADrivableConsist()
		{
			Assert.Equal(DetachedConsistStatus.AiTakeoverRequested, TakeoverRules.RequestedStatus(TakeoverMode.AiTfo));
			Assert.Equal(DetachedConsistStatus.TfoControlled, TakeoverRules.ControlledStatus(TakeoverMode.Tfo));
			Assert.NotNull(TakeoverRules.ExclusivityRefusal(DetachedConsistStatus.TfoTakeoverRequested, "D", TakeoverMode.Tfo));
			Assert.Null(TakeoverRules.ExclusivityRefusal(DetachedConsistStatus.Unassigned, "D", TakeoverMode.Ai));
			Assert.NotNull(TakeoverRules.CancelRefusal(DetachedConsistStatus.Unassigned));
			Assert.Equal(SectionController.AiTfo, SectionRules.ControllerOf(DetachedConsistStatus.AiControlled, TakeoverMode.AiTfo));
			var f = new TakeoverFacts { Mode = TakeoverMode.Tfo, Hosted = true, Cars = 2, Positioned = true, DriverCarValid = true, PowerNotches = 4, MotorCars = 2, BrakeNotches = 5, Speed = 0, RailDrivable = true, FrontRail = 1, JourneyRail = 1 };
			Assert.Empty(TakeoverRules.GameRefusals(f));
			f.Speed = 3;
			f.JourneyRail = 2;
			Assert.Equal(2, TakeoverRules.GameRefusals(f).Count);
			Assert.Single(TakeoverRules.GameRefusals(new TakeoverFacts { Mode = TakeoverMode.Ai }));
			Assert.Equal(16, TakeoverRules.Bounded(Enumerable.Repeat(new string('x', 400), 20)).Count);
			Assert.Equal(TakeoverRules.MaximumTextLength, TakeoverRules.Bounded(new[] { new string('x', 400) })[0].Length);
		}

		[Fact]
		public void AnUncoupleTrainIsNotCancelledWhileItsCarsAreBeingUncoupled()
		{
			var severing = new UncoupleInstructionData { Serial = 3, Status = UncoupleStatus.Severing };
			Assert.Contains("cannot be cancelled now", UncoupleRules.CancelRefusal(severing));
			Assert.Contains("wait for it to finish", UncoupleRules.ConflictRefusal(severing, AiCommandKind.RequestTakeover, "alice"));
		}

		[Fact]
		public void ATriggerWithoutAConfiguredDistanceIsPlacedForTheDesignSpeed()
		{
			Assert.Equal(100.0, CrossoverProtection.TriggerDistance(0.0, 0.0));
		}

		[Fact]
		public void NameWithASpaceBetweenWordsIsAccepted()
		{
			Assert.Equal("Dana Smith", PlayerName.Attribution(" Dana Smith "));
			Assert.True(HeldTrainDisplayName.IsAcceptable("Night Express", out string refusal));
		}

		[Fact]
		public void ExchangeKeepsEachTrainsOwnEndValves()
		{
			var book = new ConsistControlsBook(1L);
			var train = new TrainData { CarMap = ConsistCars.Whole(2) };
			var section = new TrainData { CarMap = ConsistCars.Whole(3) };
			book.Observe(1, train);
			book.Observe(2, section);
			Assert.Null(book.SetValve(2, ConsistEnd.Front, true, "Bob", 10L, out bool changed));
			book.Exchanged(1, train, 2, section, 1);
			Assert.Equal(EndValveState.Closed, book.Get(1).Front.State);
			Assert.Equal(EndValveState.Open, book.Get(2).Front.State);
		}
	}
}
