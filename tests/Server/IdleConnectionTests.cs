using System.Threading;
using Tests.Operations;
using Xunit;

namespace Tests.Server
{
	[Collection("Operations")]
	public class IdleConnectionTests
	{
		[Fact]
		public void IdleDispatcherIsStillConnectedAfterTheReceiveTimeout()
		{
			using (var session = new Session())
			{
				session.StartDispatcher("DISPATCHER_AI_SETTINGS", "--wait", "60");
				Assert.NotNull(session.Server.WaitFor("Added client ID = 0"));
				Thread.Sleep(35000); // past the 30 s receive timeout of both ends
				Assert.DoesNotContain(session.Server.Lines, line => line.Contains("Removed client ID = 0"));
			}
		}
	}
}
