using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class CabTests
	{
		[Fact]
		public void DriverChangesToTheRearCabAndTheDispatcherSelectsTheFrontOneAgain()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("cab");
				alice.Type("power 5"); // the transfer holds the train secured: power taken while the cab is made ready does not move it
				Assert.NotNull(session.Server.WaitFor("[Cab] CAB CHANGED: 'alice' (ID=0) is driven from car 4 (transfer 1, Player, asked by alice)"));
				Assert.NotNull(alice.WaitFor("[message] Cab changed: now driven from car 4's cab"));
				Run dana = session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=SelectCab", "RequestId=1", "TrainId=0", "FrontCar=0", "By=Dana");
				Assert.NotNull(session.Server.WaitFor("[Cab] CAB CHANGED: 'alice' (ID=0) is driven from car 1 (transfer 2, Dispatcher, asked by Dana)"));
				Assert.NotNull(alice.WaitFor("[message] Cab changed: now driven from car 1's cab"));
			}
		}

		[Fact]
		public void DispatcherCannotSelectACarWithoutACab()
		{
			using (var session = new Session())
			{
				session.Game("alice");
				Run dana = session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=SelectCab", "RequestId=1", "TrainId=0", "FrontCar=1", "By=Dana");
				Assert.Contains(dana.Lines, l => l.Contains("\"Refusal\":\"Car 2 has no operating cab"));
				Assert.NotNull(session.Server.WaitFor("[Consist] SelectCab: refused dispatcher 'Dana' for 'alice' (ID=0): Car 2 has no operating cab"));
			}
		}
	}
}
