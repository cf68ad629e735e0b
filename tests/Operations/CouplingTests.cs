using System;
using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class CouplingTests
	{
		/// <summary>The driver cuts the last car off with the consist cut panel (F4, exterior view on car 3, Right, Enter, Enter).</summary>
		private static void CutLastCar(Run game)
		{
			foreach (string key in new[] { "key F4", "exterior 2", "key Right", "key Enter", "key Enter" }) game.Type(key);
			Assert.NotNull(game.WaitFor("[message] Uncoupled after car 3: 1 car cut off."));
		}

		[Fact]
		public void AuthorizedCutIsReportedAndTheDispatcherRecouplesIt()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("DISPATCHER_UNCOUPLING_AUTHORITY", "UncouplingAuthorityData", "Trains=[{\"UserName\":\"alice\",\"AllowUncouple\":true,\"AllowBy\":\"Dana\",\"AllowUnixMs\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}]");
				Assert.NotNull(session.Server.WaitFor("[Uncoupling] Dana set Allow Uncouple for 'alice' Enabled"));
				CutLastCar(alice);
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) uncoupled", "are detached consist ID=2", "AUTHORIZED by Dana"));

				session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=OverrideValve", "TrainId=0", "End=Rear", "Value=1", "By=Dana");
				session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=OverrideValve", "TrainId=2", "End=Front", "Value=1", "By=Dana");
				Run dana = session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=RemoteConnect", "RequestId=1", "TrainId=0", "OtherId=2", "By=Dana");
				Assert.Contains(dana.Lines, l => l.Contains("\"ResultOf\":\"RemoteConnect\",\"Done\":true"));
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) coupled behind its train", "detached consist ID=2", "is part of it now"));
				Assert.NotNull(alice.WaitFor("[message] Dispatcher Dana connected your train to Detached Consist 2."));
			}
		}

		[Fact]
		public void UnauthorizedCutIsFlaggedAndRecouplingAcrossClosedValvesIsRefused()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				CutLastCar(alice);
				// The server numbers the cars as the game does: cars 1-3 kept, car 4 cut off.
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) uncoupled", "now 1-3 (3 cars); the cars cut off behind, 4 (1 cars)", "NOT AUTHORIZED"));
				alice.Type("connect");
				Assert.NotNull(alice.WaitFor("[message] Coupling is dispatcher-only: ask the dispatcher to connect."));
				Run dana = session.Dispatch("CONSIST_CONTROL_COMMAND", "ConsistControlCommandData", "Kind=RemoteConnect", "RequestId=1", "TrainId=0", "OtherId=1", "By=Dana");
				Assert.NotNull(session.Server.WaitFor("game refused the connection Dana asked for (request 1): Rear valve closed on alice's train (car 3)."));
			}
		}
	}
}
