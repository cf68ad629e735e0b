using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class ConsistControlTests
	{
		[Fact]
		public void DriverOpensAnEndValveFromTheConsistPanel()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("key F4");
				alice.Type("valve rear");
				alice.Type("key F4"); // with the panel shut, the answer is shown as a message
				Assert.NotNull(session.Server.WaitFor("[Consist] valve: 'alice' (ID=0) opened the rear valve (RVC)", "of their train."));
				Assert.NotNull(alice.WaitFor("[message] Rear valve (RVC) opened."));
			}
		}

		[Fact]
		public void ValveTheDispatcherHoldsClosedCannotBeOpened()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=OverrideValve", "TrainId=0", "End=Front", "Value=2", "By=Dana");
				Assert.NotNull(session.Server.WaitFor("[Consist] valve: dispatcher 'Dana' overrode the front valve (FVC)", "held closed by Dana of 'alice' (ID=0)."));
				alice.Type("valve front");
				Assert.NotNull(session.Server.WaitFor("[Consist] valve: refused 'alice' (ID=0) opening the front valve of their train: Front valve is held closed by dispatcher Dana."));
				Assert.NotNull(alice.WaitFor("[message] Front valve is held closed by dispatcher Dana."));
			}
		}

		[Fact]
		public void DispatcherCutsAKeptTrainOnTheSideTheCommandNames()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Game("bob");
				session.KeepAlicesTrain(alice);
				// Value=2 asks for the cars ahead of the joint to be separated, on the train bob's game hosts.
				session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=RemoteUncouple", "RequestId=1", "TrainId=0", "FrontCar=1", "RearCar=2", "Value=2", "By=Dana", "--wait", "1");
				Assert.Contains("dispatcher 'Dana' uncoupled hosted train 0 between cars 2 and 3; the cars ahead are cut off", session.Log("bob"));
			}
		}
	}
}
