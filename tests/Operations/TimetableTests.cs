using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class TimetableTests
	{
		[Fact]
		public void DispatchersTimetableAndTimeFactorReachTheDriver()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("DISPATCHER_SET_TIMETABLE", "TrainTimetableData", "TrainId=0", "Name=Express", "Stops=[{\"StationIndex\":1,\"StationName\":\"B\"},{\"StationIndex\":2,\"StationName\":\"C\"}]");
				Assert.NotNull(session.Server.WaitFor("[Timetable] Train ID=0: 'Express', 2 station(s), passing 0"));
				Assert.NotNull(alice.WaitFor("[message] A dispatcher has given you the timetable “Express”."));
				alice.Type("timetable");
				Assert.NotNull(alice.WaitFor("TIMETABLE Train1", "Express"));
				Assert.NotNull(alice.WaitFor("  B ", "NextStop"));

				session.Dispatch("DISPATCHER_SET_TIME_FACTOR", "TimeFactorCommandData", "TargetClientId=0", "Enabled=true");
				Assert.NotNull(session.Server.WaitFor("allowed time acceleration for operator (ID=0)."));
				Assert.NotNull(alice.WaitFor("[message] Time acceleration has been enabled by the dispatcher"));
			}
		}

		[Fact]
		public void EmptyTimetableIsClearedEverywhereAndTimeFactorForAnAbsentOperatorIsDropped()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("DISPATCHER_SET_TIMETABLE", "TrainTimetableData", "TrainId=0", "Name=Express", "Stops=[{\"StationIndex\":1,\"StationName\":\"B\"}]");
				session.Dispatch("DISPATCHER_SET_TIMETABLE", "TrainTimetableData", "TrainId=0", "Name=Express");
				Assert.NotNull(alice.WaitFor("[message] Your timetable has been cleared."));
				// A dispatcher joining afterwards is sent every known timetable: none is left.
				Assert.DoesNotContain(session.Dispatch("DISPATCHER_SET_TIME_FACTOR", "TimeFactorCommandData", "TargetClientId=7", "Enabled=true").Lines, l => l.StartsWith("<- DISPATCHER_SET_TIMETABLE"));
				Assert.NotNull(session.Server.WaitFor("time acceleration command to operator (ID=7), who is not connected."));
			}
		}
	}
}
