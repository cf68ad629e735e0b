using System;
using System.Globalization;
using Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// The render profile windows of a test scenario: each window written out when it closes,
    /// and the culling comparisons the scenario asks for.
    /// </summary>
    internal static class MultiplayerRenderPerf
    {
        /// <summary>The culling comparison asked for: how many frames, under which label; 0 when none.</summary>
        internal static int CompareFrames;
        internal static string CompareLabel = string.Empty;

        /// <summary>Writes a closed profile window to the test metrics.</summary>
        internal static void Write(object window)
        {
            if (window == null)
            {
                return;
            }
            MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: render profile " + window);
            MultiplayerTestMetrics.Emit("profile_end", ("window", window.ToString()));
        }

        /// <summary>Asks for a culling comparison over "count label"; false when the argument is not one.</summary>
        internal static bool RequestCompare(string arg)
        {
            string[] words = (arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 2 || !int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frames) || frames <= 0)
            {
                return false;
            }
            CompareFrames = frames;
            CompareLabel = words[1];
            MultiplayerTestMetrics.Emit("capture_cull", ("frames", frames), ("label", CompareLabel));
            return true;
        }
    }
}
