using System.Diagnostics;
using Multiplayer;
using Multiplayer.Overlay;

namespace OpenBve.Multiplayer
{
	/// <summary>The game-loop side of the Multiplayer menu's ms readout.</summary>
	internal static class PlayerPingProbe
	{
		private static readonly Stopwatch Clock = Stopwatch.StartNew();
		private static readonly PlayerPingDisplay Display = new PlayerPingDisplay(() => Clock.ElapsedMilliseconds);

		/// <summary>Sends a timed connection check to the host when the readout's next probe is due.</summary>
		internal static void Update()
		{
			Connection connection = Program.Connection;
			bool connected = connection != null && connection.IsConnected && !connection.IsDisconnectRequested;

			if (!Display.ProbeDue(Program.MultiplayerAiHostMode, connected))
			{
				return;
			}

			// The result of the send is deliberately ignored; the readout already shows when no reply has come.
			connection.TrySendTimedConnectionCheck();
		}

		/// <summary>The readout words for the Multiplayer menu, server line then ping line.</summary>
		internal static PlayerPingReading Current()
		{
			Connection connection = Program.Connection;

			if (connection == null)
			{
				return PlayerPingDisplay.Describe(inSession: false, linkUp: false, roundTripMs: -1, pendingAgeMs: -1);
			}

			return PlayerPingDisplay.Describe(
				inSession: true,
				linkUp: connection.IsConnected && !connection.IsDisconnectRequested,
				roundTripMs: connection.RoundTripMs,
				pendingAgeMs: connection.PendingConnectionCheckAgeMs);
		}

		/// <summary>Drops the last-known reading as session teardown hands over the connection.</summary>
		internal static void Reset()
		{
			Display.Reset();
		}
	}
}
