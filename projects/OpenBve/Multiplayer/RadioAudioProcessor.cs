using System;

namespace OpenBve.Multiplayer
{
    /// <summary>The two microphone effects, written as arithmetic on a block of audio.  They
    /// work only on the bytes they are handed plus the gate's own state, so they are testable
    /// without recording devices, real time, or the audio hardware.</summary>
    internal static class RadioAudioProcessor
    {
        // The gate opens above 2% of full scale and closes only below 1%: the gap between the
        // two is the hysteresis that stops it chattering on a level near the threshold.
        private const double GateOpenLevel = 0.02;
        private const double GateCloseLevel = 0.01;

        // The gain applied while the gate is closed.  The channel is turned down rather than
        // silenced, so the far end can still faintly hear that it is alive.
        private const double GateFloor = 0.1;

        // How long the gate stays open after the last loud sample.  A pause between words is
        // not the end of a transmission, so the microphone does not shut on it.
        private const int GateHoldFrames = 4;

        // The gate is decided once per block, from the loudest sample in it, so its state is
        // kept across the calls for exactly this reason.
        private static bool _gateOpen;
        /// <summary>
        /// Both fields are static, so every caller shares one gate; two streams processed in turn
        /// would drive each other's gate state.
        /// </summary>
        private static int _gateHold;

        /// <summary>Apply the microphone gain and the noise gate to one block of 16-bit
        /// little-endian mono audio, in place.  The count is in bytes.</summary>
        internal static void Process(byte[] pcm, int count)
        {
            // A lone byte is not a sample. With an odd count the trailing byte is left as it was,
            // since the loops below run over count / 2 samples.
            if (pcm == null || count < 2) return;
            double gain = Interface.CurrentOptions.RadioMicGain / 100d;
            // A zero or negative setting falls back to unity rather than silencing the microphone.
            if (gain <= 0d) gain = 1d;
            bool gating = Interface.CurrentOptions.RadioNoiseSuppression;
            if (Math.Abs(gain - 1d) < 0.001 && !gating) return;

            int samples = count / 2;

            if (gating)
            {
                // Decide first, then attenuate: one decision per block keeps a word-final or
                // word-initial sample from being chopped in half.
                double level = 0d;
                for (int i = 0; i < samples; i++)
                {
                    short s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                    // The level is measured after the gain, so the thresholds apply to what is
                    // sent. A sample of 1000 at 50% gain gives about 0.015, which lies between the
                    // two levels.
                    double v = Math.Abs((s / 32768d) * gain);
                    if (v > level) level = v;
                }
                if (_gateOpen)
                {
                    if (level < GateCloseLevel)
                    {
                        // This counts down once per quiet block, so an open gate shuts on the
                        // fourth quiet block in a row.
                        if (--_gateHold <= 0) _gateOpen = false;
                    }
                    else
                    {
                        _gateHold = GateHoldFrames;
                    }
                }
                else if (level >= GateOpenLevel)
                {
                    _gateOpen = true;
                    _gateHold = GateHoldFrames;
                }
                // When the gate is shut the mic still transmits, at the floor level.
                if (!_gateOpen) gain *= GateFloor;
            }
            else
            {
                // Clearing the state here means that turning suppression back on starts with the
                // gate shut.
                _gateOpen = false;
                _gateHold = 0;
            }

            for (int i = 0; i < samples; i++)
            {
                int at = i * 2;
                short s = (short)(pcm[at] | (pcm[at + 1] << 8));
                double v = s * gain;
                // Clamp before the cast. A sample of 20000 at 200% gain is 40000, which does not
                // fit in a short.
                if (v > 32767d) v = 32767d;
                else if (v < -32768d) v = -32768d;
                short o = (short)v;
                pcm[at] = (byte)(o & 0xFF);
                pcm[at + 1] = (byte)((o >> 8) & 0xFF);
            }
        }

        /// <summary>Forget the gate's state between transmissions.</summary>
        internal static void Reset()
        {
            _gateOpen = false;
            _gateHold = 0;
        }
    }
}
