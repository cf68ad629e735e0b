using NAudio.Wave;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Playback of received mono 16 kHz 16-bit PCM through a buffered provider. A buffered provider
    /// inserts silence when its queue runs dry, so network gaps degrade into silence rather than
    /// into underrun clicks. The buffer is bounded: when it overflows it drops the newest audio
    /// rather than growing without limit.
    /// </summary>
    internal sealed class WavePlayback : System.IDisposable
    {
        private readonly NAudio.Wave.WaveOutEvent _output;
        private readonly NAudio.Wave.BufferedWaveProvider _buffer;
        private bool _disposed;

        /// <summary>Gets or sets playback volume, 1.0 being unattenuated.</summary>
        public float Volume { get; set; } = 1.0f;

        public WavePlayback(int deviceNumber = -1)
        {
            // Construction throws when there is no output device at all, so callers must catch it.
            if (NAudio.Wave.WaveOut.DeviceCount == 0)
            {
                throw new System.InvalidOperationException("no audio playback device is available");
            }

            // ReadFully pads an empty buffer with silence, so output keeps running between bursts
            // instead of stopping.
            _buffer = new NAudio.Wave.BufferedWaveProvider(VoiceClient.AudioFormat)
            {
                // Three seconds is beyond any honest speech burst; overflow means a stalled
                // transmission that should be discarded, not buffered.
                BufferDuration = System.TimeSpan.FromSeconds(3.0),
                DiscardOnBufferOverflow = true,
                ReadFully = true,
            };
            // 120 ms across 3 buffers gives about 40 ms per buffer, two 20 ms capture frames or
            // 1280 bytes at 16 kHz 16-bit mono.
            _output = new NAudio.Wave.WaveOutEvent
            {
                DeviceNumber = deviceNumber,
                DesiredLatency = 120,
                NumberOfBuffers = 3,
            };
            _output.Init(_buffer);
        }

        /// <summary>Begins output; no-op if already playing.</summary>
        public void Start()
        {
            if (_disposed)
            {
                return;
            }

            if (_output.PlaybackState != NAudio.Wave.PlaybackState.Playing)
            {
                _output.Play();
            }
        }

        /// <summary>Queues a frame of PCM and starts output if idle.</summary>
        public void Enqueue(byte[] pcm)
        {
            if (_disposed || pcm == null || pcm.Length == 0)
            {
                return;
            }

            int blockAlign = _buffer.WaveFormat.BlockAlign;
            // Bytes short of a whole block are dropped; e.g. with 2-byte blocks a 641-byte frame
            // plays 640 bytes.
            int usable = pcm.Length - (pcm.Length % blockAlign);
            if (usable <= 0)
            {
                return;
            }

            float volume = Volume;
            // Volumes of 0.999 and above pass the frame through untouched, so a volume above 1
            // never amplifies.
            if (volume < 0.999f)
            {
                // Attenuate on a copy, so the gain takes effect per frame without
                // re-negotiating the stream.
                byte[] scaled = new byte[usable];
                for (int i = 0; i + 1 < usable; i += 2)
                {
                    // Samples are little-endian; the short cast restores the sign, e.g. bytes
                    // 0x00,0x80 read as -32768.
                    short sample = (short)(pcm[i] | (pcm[i + 1] << 8));
                    // Truncates toward zero; the clamp matters only for negative volumes, which
                    // can push -32768 past short.MaxValue.
                    int value = (int)(sample * volume);
                    if (value > short.MaxValue)
                    {
                        value = short.MaxValue;
                    }
                    else if (value < short.MinValue)
                    {
                        value = short.MinValue;
                    }

                    scaled[i] = (byte)(value & 0xFF);
                    scaled[i + 1] = (byte)((value >> 8) & 0xFF);
                }

                _buffer.AddSamples(scaled, 0, usable);
            }
            else
            {
                _buffer.AddSamples(pcm, 0, usable);
            }

            // Output restarts if it had stopped, e.g. after Stop, so the next frame needs no
            // separate Start.
            if (_output.PlaybackState != NAudio.Wave.PlaybackState.Playing)
            {
                _output.Play();
            }
        }

        /// <summary>Stops output and clears queued audio.</summary>
        public void Stop()
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                _output.Stop();
            }
            catch
            {
            }

            // Cleared after stopping, so a later Enqueue starts from fresh audio rather than a
            // stale queue.
            _buffer.ClearBuffer();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Disposal leaves the buffer alone; once flagged, every other method returns early.
            _disposed = true;
            try
            {
                _output.Stop();
            }
            catch
            {
            }

            try
            {
                _output.Dispose();
            }
            catch
            {
            }
        }
    }
}
