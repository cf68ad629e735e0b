using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class AdapterTests
	{
		[Fact]
		public void DriverFitsTheCataloguedAdapterThenUnlocksAndLocksItEachAfterItsTime()
		{
			using (var session = new Session(new Dictionary<string, string> { { "OBND_MP_TEST_ADAPTER_SECONDS", "2" } }))
			{
				Run alice = session.Game("alice");
				// bob's train is of another coupler type, standing where alice's train stands (behind her rear end).
				session.Game("bob", train: "Train2");
				session.Dispatch("COUPLER_ADAPTER_COMMAND", "CouplerAdapterCommandData", "Kind=Profiles", "RequestId=1", "By=Dana", "Catalogue=[{\"MechanicalA\":\"Train1\",\"MechanicalB\":\"Train2\",\"Pneumatic\":true}]", "--wait", "1");
				Assert.NotNull(session.Server.WaitFor("[Adapter] PROFILES from dispatcher 'Dana'", "CATALOGUE: Train1 ", " Train2 adapter (air, no trainline)."));
				alice.Type("brake 8");
				Thread.Sleep(1500); // the braked train's next report reaches the server
				alice.Type("adapter rear");
				Assert.NotNull(alice.WaitFor("[message] The adapter's installation on car 4's rear end of alice has begun: 2 s."));
				Assert.NotNull(session.Server.WaitFor("[Adapter] INSTALLED: the Train1 ", " Train2 adapter on car 4's rear end of alice, by alice -- fitted locked"));
				Assert.NotNull(alice.WaitFor("[message] Adapter installed: the Train1 ", " Train2 adapter is fitted, locked -- unlock it to couple."));
				alice.Type("adapterlock rear");
				Assert.NotNull(session.Server.WaitFor("[Adapter] UNLOCKED: the Train1 ", " Train2 adapter on car 4's rear end of alice, by alice -- ready to couple."));
				Assert.NotNull(alice.WaitFor("[message] Adapter unlocked: the Train1 ", " Train2 adapter."));
				alice.Type("adapterlock rear");
				Assert.NotNull(alice.WaitFor("[message] Adapter locked: the Train1 ", " Train2 adapter."));
			}
		}

		[Fact]
		public void NoLockWithoutAnAdapterAndTheServerRefusesAnUnsecuredTrain()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("adapterlock rear");
				Assert.NotNull(alice.WaitFor("[message] No adapter is fitted to the rear of your train."));
				alice.Type("adapter rear");
				Assert.NotNull(session.Server.WaitFor("[Adapter] Refused 'alice' (ID=0)'s Install at the rear end", "Secure alice first: apply the brakes, then work the adapter."));
				Assert.NotNull(alice.WaitFor("[message] Secure alice first: apply the brakes, then work the adapter."));
			}
		}
	}
}
