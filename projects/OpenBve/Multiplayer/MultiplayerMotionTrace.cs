using System.Globalization;
using Multiplayer;
using Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Traces the motion of the trains over the network for test runs: each position report
    /// sent and received, and what the follower did with them.
    /// </summary>
    internal static class MultiplayerMotionTrace
    {
        /// <summary>A report received from another operator.</summary>
        internal static void Sample(int clientId, TrainData data)
        {
            Report("motion_sample", clientId, data);
        }

        /// <summary>A report sent for a train this game drives.</summary>
        internal static void Sent(int clientId, TrainData data)
        {
            Report("motion_sent", clientId, data);
        }

        /// <summary>Something the follower of an operator's train did.</summary>
        internal static void Event(int clientId, string what, string detail)
        {
            MultiplayerTestMetrics.Emit("motion_event", ("operatorId", clientId), ("what", what), ("detail", detail));
        }

        private static void Report(string kind, int clientId, TrainData data)
        {
            if (data == null || !MultiplayerTestMetrics.Enabled)
            {
                return;
            }
            MultiplayerTestMetrics.Emit(kind, ("operatorId", clientId), ("position", data.Position), ("speed", data.Speed),
                ("rails", data.FrontRail.ToString(CultureInfo.InvariantCulture) + "/" + data.RearRail.ToString(CultureInfo.InvariantCulture)),
                ("sampledUnixMs", data.SampledUnixMs));
        }
    }
}
