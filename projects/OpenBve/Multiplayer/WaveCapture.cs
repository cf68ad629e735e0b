using NAudio.Wave;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Microphone capture as mono 16 kHz 16-bit PCM in 20 ms frames, the format the standby voice
    /// modes put on the wire. Stopping capture stops the device, so no process keeps recording in
    /// spaces from which transmission is off.
    /// </summary>
    internal sealed class WaveCapture : System.IDisposable
    {
        private NAudio.Wave.WaveInEvent _capture;
        private bool _recording;
        private bool _disposed;

        /// <summary>Reports captured PCM frames; called on the capture device's thread.</summary>
        public event System.Action<byte[], int> DataAvailable;

        /// <summary>Starts capturing from the chosen device; no-op if already recording.</summary>
        public void Start(int deviceNumber = -1)
        {
            // A disposed instance never restarts, and a second Start while recording is ignored
            // rather than opening the device twice.
            if (_recording || _disposed)
            {
                return;
            }

            // With no capture device at all this throws, so the caller must handle the exception.
            if (NAudio.Wave.WaveIn.DeviceCount == 0)
            {
                throw new System.InvalidOperationException("no audio capture device is available");
            }

            _capture = new NAudio.Wave.WaveInEvent
            {
                DeviceNumber = deviceNumber,
                WaveFormat = VoiceClient.AudioFormat,
                // 20 ms buffers avoid the jittery dropouts frame-aligned peaks cause.
                BufferMilliseconds = 20,
                NumberOfBuffers = 3,
            };
            _capture.DataAvailable += Capture_DataAvailable;
            _capture.RecordingStopped += Capture_RecordingStopped;
            _capture.StartRecording();
            // Set only after StartRecording returns, so a start that throws leaves the instance
            // not recording.
            _recording = true;
        }

        private void Capture_DataAvailable(object sender, NAudio.Wave.WaveInEventArgs e)
        {
            // Empty callbacks are skipped, so subscribers never see zero-length frames.
            if (e.BytesRecorded <= 0)
            {
                return;
            }

            // Read once, so an unsubscribe on another thread between the check and the call cannot
            // leave it null.
            System.Action<byte[], int> handler = DataAvailable;
            if (handler == null)
            {
                return;
            }

            // The capture's own buffer is reused for the next frame as soon as this returns, so
            // the subscriber gets a private copy.
            byte[] copy = new byte[e.BytesRecorded];
            System.Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
            handler(copy, e.BytesRecorded);
        }

        private void Capture_RecordingStopped(object sender, NAudio.Wave.StoppedEventArgs e)
        {
            // The device can stop without Stop being called; clearing the flag lets a later Start
            // open it again.
            _recording = false;
            if (e?.Exception != null)
            {
                try
                {
                    // A failure while logging is swallowed so the stop notice never throws out of
                    // the capture callback.
                    Program.FileSystem.AppendToLogFile("[voice] capture stopped: " + e.Exception.Message, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>Stops capture, releasing the device.</summary>
        public void Stop()
        {
            if (_capture == null || !_recording)
            {
                return;
            }

            try
            {
                _capture.StopRecording();
            }
            catch
            {
            }

            _recording = false;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Flagged before stopping, so no later Start can reopen the device.
            _disposed = true;
            Stop();
            if (_capture == null)
            {
                return;
            }

            // Handlers are detached before disposal, so no late frame or stop event reaches a
            // torn-down instance.
            _capture.DataAvailable -= Capture_DataAvailable;
            _capture.RecordingStopped -= Capture_RecordingStopped;
            try
            {
                _capture.Dispose();
            }
            catch
            {
            }

            _capture = null;
            DataAvailable = null;
        }
    }
}
