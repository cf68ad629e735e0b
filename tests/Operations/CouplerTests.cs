using System;
using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class CouplerTests
	{
		[Fact]
		public void TugTestOfTheDispatchersCouplingIsJudgedAndVerifiedByTheServer()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("DISPATCHER_UNCOUPLING_AUTHORITY", "UncouplingAuthorityData", "Trains=[{\"UserName\":\"alice\",\"AllowUncouple\":true,\"AllowBy\":\"Dana\",\"AllowUnixMs\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}]");
				Assert.NotNull(session.Server.WaitFor("[Uncoupling] Dana set Allow Uncouple for 'alice' Enabled"));
				foreach (string key in new[] { "key F4", "exterior 2", "key Right", "key Enter", "key Enter" }) alice.Type(key);
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) uncoupled", "are detached consist ID=2", "AUTHORIZED by Dana"));
				// A moderator turns the coupler failures off, so the coupling made next holds.
				Run settings = session.Dispatch("COUPLER_COMMAND", "CouplerCommandData", "Kind=Settings", "RequestId=1", "Settings={\"Enabled\":true,\"TugFailurePercent\":0,\"DelayedFailurePercent\":0,\"HazardPercentPerMinute\":0}", "By=Dana", "Role=Moderator", "--wait", "1");
				Assert.Contains(settings.Lines, l => l.StartsWith("<- COUPLER_COMMAND") && l.Contains("\"Refusal\":\"\""));
				session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=OverrideValve", "TrainId=0", "End=Rear", "Value=1", "By=Dana", "--wait", "1");
				session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=OverrideValve", "TrainId=2", "End=Front", "Value=1", "By=Dana", "--wait", "1");
				session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=RemoteConnect", "RequestId=1", "TrainId=0", "OtherId=2", "By=Dana", "--wait", "1");
				Assert.NotNull(session.Server.WaitFor("[Coupler] COUPLING #1 (dispatcher Dana)", "Unverified until a tug test"));
				// The driver pulls against the brakes at notch 1 (typed `tug`: the panel's tug test key).
				alice.Type("brake 8");
				alice.Type("tug");
				alice.Type("power 1");
				Assert.NotNull(session.Server.WaitFor("[Coupler] TUG TEST PASSED at joint #1 of 'alice' (ID=0) between cars 3 and 4, a pull by alice", "the coupling is verified."));
				Assert.NotNull(alice.WaitFor("[message] Tug test passed between cars 3 and 4: the coupling is verified."));
			}
		}
	}
}
