using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class SignalTests
	{
		[Fact]
		public void DispatchersSignalIsSetInTheGameAndReportedBack()
		{
			using (var session = new Session())
			{
				session.Game("alice");
				Run dana = session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=2", "Mode=Aspect", "Colour=Danger", "DispatcherName=Dana");
				Assert.NotNull(session.Server.WaitFor("Dispatcher 'Dana' set signal section 2: Aspect Danger"));
				Assert.Contains(dana.Lines, l => l.StartsWith("<- CLIENT_SIGNAL_ASPECTS") && l.Contains("{\"SectionIndex\":2,\"TrackPosition\":200.0,\"Aspect\":0,\"SpeedLimit\":0.0,\"AspectCount\":3,\"Mode\":\"Dispatcher\""));
			}
		}

		[Fact]
		public void WorkZoneIsHeldAndAnOverlappingOneRefused()
		{
			using (var session = new Session())
			{
				session.Dispatch("DISPATCHER_SET_WORK_ZONE", "AiWorkZoneData", "Id=1", "Name=Gang", "FromPosition=100", "ToPosition=250", "SpeedKph=25", "SetBy=Dana");
				Assert.NotNull(session.Server.WaitFor("[WorkZone] Dana set up work zone 1 ('Gang'): 100 m to 250 m at 25 km/h"));
				Run second = session.Dispatch("DISPATCHER_SET_WORK_ZONE", "AiWorkZoneData", "Id=2", "Name=Bad", "FromPosition=200", "ToPosition=300", "SpeedKph=25", "SetBy=Dana");
				Assert.Contains(second.Lines, l => l.StartsWith("<- DISPATCHER_SET_WORK_ZONE") && l.Contains("\"Name\":\"Gang\""));
				Assert.NotNull(session.Server.WaitFor("[WorkZone] Refused work zone 2 from Dana: That overlaps work zone 1 (Gang)"));
			}
		}

		[Fact]
		public void ClearBehindAnExtendedRedIsRefusedAndTheRefusalReachesTheDispatcher()
		{
			using (var session = new Session())
			{
				session.Game("alice");
				session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=3", "Mode=Aspect", "Colour=Danger", "ExtendedRed=true", "DispatcherName=Dana");
				Run dana = session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=2", "Mode=Aspect", "Colour=Clear", "DispatcherName=Dana");
				Assert.NotNull(session.Server.WaitFor("Signal section 2 refused Clear from dispatcher 'Dana'"));
				Assert.Contains(dana.Lines, l => l.StartsWith("<- CLIENT_SIGNAL_COMMAND_REFUSED"));
				Assert.Contains("signal section 2 refused Clear from 'Dana': held at red by an Extended Red ahead", session.Log("alice"));
			}
		}
	}
}
