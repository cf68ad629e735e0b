using System;
using System.Collections.Generic;
using Path = OpenBveApi.Path;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Sound effects for the radio: the squelch burst on receive, the static hiss held
    /// behind it, the outgoing talk tones, and the button clicks.
    /// The sound files sit in Data\Radio as one file per event, chosen per slot
    /// rather than one fixed file in the Sound folder.
    /// </summary>
    internal static class RadioSounds
    {
        // Fixed gains, multiplied by RadioOverlay.Volume.
        private const double BeepVolume = 1.0;
        private const double StaticVolume = 0.35;
        private const double ButtonVolume = 0.6;
        private const double CallVolume = 0.85;
        private const double CourtesyVolume = 0.9;
        private const double EmergencyVolume = 0.8;

        private static bool _loaded;
        private static SoundManager.SoundBuffer _static;
        private static SoundManager.SoundSource _staticSource;
        private static SoundManager.SoundSource _emergencySource;
        private static SoundManager.SoundSource _callSource;
        /// <summary>
        /// Starting at Idle means a first frame already in Rx or Tx plays its start tone.
        /// </summary>
        private static RadioOverlay.TxStateEnum _lastState = RadioOverlay.TxStateEnum.Idle;
        private static bool _lastEmergency;

        private const string FileStatic = "radio_static.wav";
        private static PrivateCallState _lastCallState = PrivateCallState.None;

        // How long an incoming call rings before it stops by itself.
        private const double CallRingSeconds = 30.0;
        private static double _emergencyElapsed;
        private static double _callElapsed;
        private static bool _emergencyAlarmDone;

        /// <summary>Called every frame with the transmit state and the elapsed game time in
        /// seconds.</summary>
        internal static void Update(RadioOverlay.TxStateEnum state, double timeElapsed)
        {
            EnsureLoaded();

            // The blocked-emergency chirp is triggered from RadioOverlay when the rider tries
            // to speak on an emergency-locked frequency. Play at most one of blocked-or-normal
            // so the rider does not hear both a courtesy chirp and an emergency chirp on top
            // of each other.
            if (RadioOverlay.PendingEmergencyBlockedTone)
            {
                RadioOverlay.PendingEmergencyBlockedTone = false;
                // Both flags are cleared, so a courtesy request made in the same frame is dropped,
                // not played on the next one.
                RadioOverlay.PendingCourtesyTone = false;
                PlayEmergencyBlocked();
            }
            else if (RadioOverlay.PendingCourtesyTone)
            {
                RadioOverlay.PendingCourtesyTone = false;
                PlayCourtesy();
            }

            // The emergency alarm loops from its start until it times out, the dispatcher
            // speaks, or it is acknowledged.
            bool emergency = RadioOverlay.EmergencyActive;
            if (emergency != _lastEmergency)
            {
                if (emergency)
                {
                    _emergencyElapsed = 0.0;
                    _emergencyAlarmDone = false;
                    StartEmergency();
                }
                else { StopEmergency(); _emergencyAlarmDone = false; }
                _lastEmergency = emergency;
            }
            // Once the alarm is done, it stays silent for the rest of this emergency, even if the
            // dispatcher stops speaking.
            if (emergency && !_emergencyAlarmDone)
            {
                _emergencyElapsed += timeElapsed;
                bool expired = _emergencyElapsed >= RadioOverlay.EmergencyToneSeconds;
                if (expired || RadioOverlay.DispatcherIsSpeaking || RadioOverlay.EmergencyAcknowledged)
                {
                    StopEmergency();
                    _emergencyAlarmDone = true;
                }
            }
            // Keep the alarm at the camera's position.
            if (_emergencySource != null)
            {
                // A source that has stopped on its own is dropped, because StartEmergency refuses
                // to start while the field is set.
                if (_emergencySource.State == OpenBveApi.Sounds.SoundSourceState.Stopped) _emergencySource = null;
                else _emergencySource.Position = ListenerPosition();
            }

            // An incoming call rings until the call state changes or the ring time runs out.
            PrivateCallState call = RadioOverlay.CallState;
            if (call != _lastCallState)
            {
                if (call == PrivateCallState.Incoming) { _callElapsed = 0.0; StartCall(); }
                else StopCall();
                _lastCallState = call;
            }
            // The ring timer runs only while a source exists. If the call sound is off, failed to
            // load or is at zero volume, nothing is counted.
            if (call == PrivateCallState.Incoming && _callSource != null)
            {
                _callElapsed += timeElapsed;
                // StopCall clears _callSource, so the ring does not restart until the call state
                // changes again.
                if (_callElapsed >= CallRingSeconds) StopCall();
            }
            if (_callSource != null)
            {
                if (_callSource.State == OpenBveApi.Sounds.SoundSourceState.Stopped) _callSource = null;
                else _callSource.Position = ListenerPosition();
            }

            if (state != _lastState)
            {
                bool wasRx = _lastState == RadioOverlay.TxStateEnum.Rx;
                bool wasTx = _lastState == RadioOverlay.TxStateEnum.Tx;
                bool nowRx = state == RadioOverlay.TxStateEnum.Rx;
                bool nowTx = state == RadioOverlay.TxStateEnum.Tx;

                // Outgoing first: one tone starts a transmit,
                // another ends it.
                if (nowTx && !wasTx) Play(Buffer(RadioSoundLibrary.Slot.OutgoingStart), BeepVolume);
                else if (wasTx && !nowTx) Play(Buffer(RadioSoundLibrary.Slot.OutgoingEnd), BeepVolume);

                // Then the incoming squelch.  A key-up burst opens the squelch and the
                // static hiss comes in behind it; a key-down burst closes it, and the
                // static stops with it because the squelch gates that whole path.
                if (nowRx && !wasRx)
                {
                    Play(Buffer(RadioSoundLibrary.Slot.IncomingStart), BeepVolume);
                    StartStatic();
                }
                else if (wasRx && !nowRx)
                {
                    // StopStatic does nothing when no hiss is running, for example when the static
                    // file failed to load.
                    StopStatic();
                    Play(Buffer(RadioSoundLibrary.Slot.IncomingEnd), BeepVolume);
                }
                _lastState = state;
            }

            if (_staticSource != null)
            {
                if (_staticSource.State == OpenBveApi.Sounds.SoundSourceState.Stopped)
                {
                    _staticSource = null;
                    // The return only skips the repositioning below, which is the last step of the
                    // frame.
                    return;
                }
                // Keep the hiss local to wherever the camera is now.
                _staticSource.Position = ListenerPosition();
            }
        }

        /// <summary>Forget the state between loads, and end a hiss left sounding by the last one.</summary>
        internal static void Reset()
        {
            // The sources are stopped before the edge state is cleared. The buffers stay loaded,
            // because _loaded is untouched.
            StopStatic();
            StopEmergency();
            StopCall();
            _lastState = RadioOverlay.TxStateEnum.Idle;
            _lastEmergency = false;
            _lastCallState = PrivateCallState.None;
            _emergencyElapsed = 0.0;
            _callElapsed = 0.0;
            _emergencyAlarmDone = false;
        }

        /// <summary>A keypad / radio button click.</summary>
        internal static void PlayButton()
        {
            EnsureLoaded();
            Play(Buffer(RadioSoundLibrary.Slot.Button), ButtonVolume);
        }

        /// <summary>The power-on beep, played when the radio is switched on.</summary>
        internal static void PlayPowerOn()
        {
            EnsureLoaded();
            Play(Buffer(RadioSoundLibrary.Slot.PowerOn), BeepVolume);
        }

        /// <summary>The power-off beep, played when the radio is switched off.</summary>
        internal static void PlayPowerOff()
        {
            EnsureLoaded();
            Play(Buffer(RadioSoundLibrary.Slot.PowerOff), BeepVolume);
        }

        /// <summary>The chirp played when the rider tries to speak on a frequency that an
        /// emergency is keeping locked.</summary>
        internal static void PlayEmergencyBlocked()
        {
            EnsureLoaded();
            // Use the dedicated emg_blocked buffer if the set has one; fall back to the
            // courtesy tone if a custom install (older radio library) doesn't have it, so
            // the rider still hears some feedback rather than nothing.
            SoundManager.SoundBuffer blocked = Buffer(RadioSoundLibrary.Slot.EmergencyBlocked);
            // Buffer is null when the slot is turned off or its file failed to load. The courtesy
            // fallback may itself be off, and then nothing plays.
            if (blocked != null) Play(blocked, CourtesyVolume);
            else PlayCourtesy();
        }

        internal static void PlayCourtesy()
        {
            EnsureLoaded();
            Play(Buffer(RadioSoundLibrary.Slot.Courtesy), CourtesyVolume);
        }

        private static void StartEmergency()
        {
            SoundManager.SoundBuffer buffer = Buffer(RadioSoundLibrary.Slot.Emergency);
            // A set source means the loop is already running, so a second start adds no extra
            // copy.
            if (buffer == null || _emergencySource != null) return;
            double volume = EmergencyVolume * RadioGain;
            // At zero volume nothing starts and the field stays null, so no stop is needed later.
            if (volume <= 0.0) return;
            try { _emergencySource = Program.Sounds.PlaySound(buffer, 1.0, volume, ListenerPosition(), true); }
            catch (Exception ex) { _emergencySource = null;
                Program.FileSystem.AppendToLogFile("[radio] emergency alarm failed: " + ex.Message, true); }
        }

        private static void StopEmergency()
        {
            SoundManager.SoundSource source = _emergencySource;
            // The field is cleared before Stop, so a Stop that throws still leaves it null and a
            // later start is not blocked.
            _emergencySource = null;
            if (source == null) return;
            try { source.Stop(); }
            catch (Exception ex) { Program.FileSystem.AppendToLogFile("[radio] emergency stop: " + ex.Message, true); }
        }

        private static void StartCall()
        {
            SoundManager.SoundBuffer buffer = Buffer(RadioSoundLibrary.Slot.Call);
            if (buffer == null || _callSource != null) return;
            double volume = CallVolume * RadioGain;
            if (volume <= 0.0) return;
            try { _callSource = Program.Sounds.PlaySound(buffer, 1.0, volume, ListenerPosition(), true); }
            catch (Exception ex) { _callSource = null;
                Program.FileSystem.AppendToLogFile("[radio] call tone failed: " + ex.Message, true); }
        }

        private static void StopCall()
        {
            SoundManager.SoundSource source = _callSource;
            _callSource = null;
            if (source == null) return;
            try { source.Stop(); }
            catch (Exception ex) { Program.FileSystem.AppendToLogFile("[radio] call tone stop: " + ex.Message, true); }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before loading, so a failed load is logged once instead of every
            // frame. InvalidateBuffers clears the flag to force a reload.
            _loaded = true;
            try
            {
                // The radio is its own folder rather than part of Sound, so it ships and
                // upgrades as one set and is not mixed in with the session audio.
                string directory = OpenBveApi.Path.CombineDirectory(Program.FileSystem.DataFolder, "Radio");
                _static = Register(directory, FileStatic);
                foreach (RadioSoundLibrary.SlotInfo info in RadioSoundLibrary.Slots)
                {
                    string file = RadioSoundLibrary.FileFor(info.Slot);
                    // An off slot is stored as null, which Buffer returns and Play ignores.
                    _bySlot[info.Slot] = string.IsNullOrEmpty(file) ? null : Register(directory, file);
                }
            }
            catch (Exception ex)
            { Program.FileSystem.AppendToLogFile("[radio] sound load failed: " + ex.Message, true); }
        }

        /// <summary>Drop the buffers so a changed selection is read from disk next time.</summary>
        internal static void InvalidateBuffers()
        {
            // _static and any hiss already playing are kept. The static file is registered again
            // on the next load.
            _loaded = false;
            _bySlot.Clear();
        }

        private static SoundManager.SoundBuffer Buffer(RadioSoundLibrary.Slot slot)
        {
            EnsureLoaded();
            SoundManager.SoundBuffer buffer;
            return _bySlot.TryGetValue(slot, out buffer) ? buffer : null;
        }

        private static readonly Dictionary<RadioSoundLibrary.Slot, SoundManager.SoundBuffer> _bySlot =
            new Dictionary<RadioSoundLibrary.Slot, SoundManager.SoundBuffer>();

        /// <summary>Registers one sound, naming what is missing in the log rather than letting
        /// it go silent.</summary>
        private static SoundManager.SoundBuffer Register(string directory, string fileName)
        {
            try
            {
                string path = OpenBveApi.Path.CombineFile(directory, fileName);
                SoundManager.SoundBuffer buffer = Program.Sounds.RegisterBuffer(path, CallRingSeconds);
                if (buffer == null)
                    Program.FileSystem.AppendToLogFile("[radio] sound not installed: " + fileName, true);
                return buffer;
            }
            catch (Exception ex)
            {
                Program.FileSystem.AppendToLogFile("[radio] sound '" + fileName + "' failed: " + ex.Message, true);
                return null;
            }
        }

        /// <summary>The radio level as the fraction played at before each sound's own gain.</summary>
        private static double RadioGain
        {
            // A volume of 50 gives 0.5, so the static plays at 0.35 × 0.5 = 0.175.
            get { return RadioOverlay.Volume / 100.0; }
        }

        private static void Play(SoundManager.SoundBuffer buffer, double volume)
        {
            if (buffer == null) return;
            double v = volume * RadioGain;
            // A zero or negative radio volume plays nothing, rather than passing that volume on to
            // PlaySound.
            if (v <= 0.0) return;
            try { Program.Sounds.PlaySound(buffer, 1.0, v, ListenerPosition(), false); }
            catch (Exception ex) { Program.FileSystem.AppendToLogFile("[radio] sound play failed: " + ex.Message, true); }
        }

        private static void StartStatic()
        {
            if (_static == null || _staticSource != null) return;
            double v = StaticVolume * RadioGain;
            if (v <= 0.0) return;
            try { _staticSource = Program.Sounds.PlaySound(_static, 1.0, v, ListenerPosition(), true); }
            catch (Exception ex) { _staticSource = null; Program.FileSystem.AppendToLogFile("[radio] static failed: " + ex.Message, true); }
        }

        private static void StopStatic()
        {
            SoundManager.SoundSource source = _staticSource;
            _staticSource = null;
            if (source == null) return;
            try { source.Stop(); }
            catch (Exception ex) { Program.FileSystem.AppendToLogFile("[radio] static stop: " + ex.Message, true); }
        }

        /// <summary>Where a UI sound is heard from.  Clicks and beeps are UI cues, so they
        /// take the listener's own position, which keeps the source finite rather than
        /// infinitely far away.</summary>
        private static OpenBveApi.Math.Vector3 ListenerPosition()
        {
            // If the camera cannot be read, the sound is placed at the origin rather than not
            // played.
            try { return Program.Renderer.Camera.AbsolutePosition; }
            catch { return OpenBveApi.Math.Vector3.Zero; }
        }
    }
}
