using System.Linq;
using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class AiOrderTests
	{
		[Fact]
		public void DispatchersOrderToAKeptTrainIsCarriedOutByTheAiHost()
		{
			using (var session = new Session(aiHost: true))
			{
				Run alice = session.Game("alice");
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] The server's own game (ID=1) has loaded and will drive the kept trains."));
				session.KeepAlicesTrain(alice);
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=SkipNextStop", "DispatcherName=Dana");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				// The AI host's director takes the skip up and reports it consumed; a dispatcher joining is sent every train's orders
				// (its command here, an empty settings packet, changes nothing).
				bool consumed = false;
				for (int i = 0; i < 10 && !consumed; i++)
					consumed = session.Dispatch("DISPATCHER_AI_SETTINGS").Lines.Any(l => l.StartsWith("<- AiOrders") && l.Contains("\"TrainId\":0,") && l.Contains("\"SkipSerial\":1,\"SkipConsumedSerial\":1"));
				Assert.True(consumed);
			}
		}

		[Fact]
		public void OrderOutsideItsLimitsIsRefused()
		{
			using (var session = new Session())
			{
				// Only a train the AI drives takes orders (a kept train, driven in bob's game); an order to any other is refused before its limits are read.
				Run alice = session.Game("alice");
				session.Game("bob");
				session.KeepAlicesTrain(alice);
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=SetSpeedControl", "SpeedKph=5000", "DispatcherName=Dana");
				Assert.Contains(dana.Lines, l => l.Contains("\"Accepted\":false,\"Reason\":\"Give a speed between 1 and 300 km/h.\""));
				Assert.NotNull(session.Server.WaitFor("[AiOrders] Refused SetSpeedControl for train ID=0 from Dana: Give a speed between 1 and 300 km/h."));
			}
		}
	}
}
