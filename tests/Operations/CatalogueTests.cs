using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class CatalogueTests
	{
		[Fact]
		public void TrainTheAiHostCannotLoadIsNotSpawnedAndLeftStrandedWhenItsDriverGoes()
		{
			using (var session = new Session(aiHost: true))
			{
				session.Game("alice");
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] The AI host reports 1 train(s) it can load"));
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=-1", "Kind=SpawnTrain", "TrainFolder=Train2", "StationIndex=1", "StationName=B", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":false") && l.Contains("'Train2' is not among the trains the server's own game can load, so it can never be put into service."));
				// bob joins with Train2, which neither alice's game nor the AI host has: each tells the server they cannot load it.
				Run bob = session.Game("bob", train: "Train2");
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] Client ID=", " cannot load 1 train(s): ID=", " ('Train2' has no train.dat in this game, and will try again)."));
				bob.Type("quit");
				Assert.NotNull(session.Server.WaitFor("has no host: Nothing can brake or drive this train: no game in the session can load it ('Train2') -- 2 game(s) reported they have not got it."));
			}
		}
	}
}
