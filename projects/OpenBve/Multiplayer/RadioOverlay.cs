using System;
using Multiplayer.Overlay;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// The radio overlay: the game's link to the voice relay, and the radio state the
    /// sounds and the panels read.
    /// </summary>
    internal static class RadioOverlay
    {
        /// <summary>What the radio is doing: quiet, receiving or transmitting.</summary>
        internal enum TxStateEnum { Idle, Rx, Tx }

        /// <summary>A rectangle on the screen that takes a click.</summary>
        internal struct HitRect
        {
            internal int X, Y, Width, Height;

            internal bool Contains(int x, int y)
            {
                return Width > 0 && Height > 0 && x >= X && y >= Y && x < X + Width && y < Y + Height;
            }
        }

        private static VoiceClient voice;

        /// <summary>The radio volume, 0 to 100.</summary>
        internal static int Volume = 100;

        internal static bool PendingCourtesyTone;
        internal static bool PendingEmergencyBlockedTone;
        internal static bool DispatcherIsSpeaking;
        internal static bool EmergencyAcknowledged;
        internal static string EmergencyAcknowledgedBy = string.Empty;
        internal static double EmergencyToneSeconds = 20;
        internal static DateTime PttCooldownUntilUtc = DateTime.MinValue;
        internal static string LastDeniedReason = string.Empty;
        internal static bool IsDispatcherMuted;
        internal static string MutedByName = string.Empty;
        internal static bool HasEverConnected;
        internal static bool AllowPrivateCalls = true;

        internal static bool IsPttCoolingDown => DateTime.UtcNow < PttCooldownUntilUtc;

        internal static bool EmergencyActive => voice != null && voice.EmergencyActive;

        internal static PrivateCallState CallState => voice == null ? PrivateCallState.None : voice.CallState;

        internal static string RoleWord(string sessionRole)
        {
            return RadioOverlayHelpers.RoleWord(sessionRole);
        }

        internal static string DescribeRoleAndUnit(string role, string name, string trainId)
        {
            return RadioOverlayHelpers.DescribeRoleAndUnit(role, name, trainId);
        }

        /// <summary>The link to the voice relay, while there is one.</summary>
        internal static VoiceClient Client => voice;

        /// <summary>Transmitting while the floor is granted, receiving while another party speaks.</summary>
        internal static TxStateEnum TxState => voice == null ? TxStateEnum.Idle : voice.PttGranted ? TxStateEnum.Tx : voice.ActiveSpeakerName != null && !voice.ActiveSpeakerIsSelf ? TxStateEnum.Rx : TxStateEnum.Idle;

        /// <summary>Joins the voice relay at OBND_MP_VOICE_URL (the voice client's own default when unset), under the operator's name and train (its client ID).</summary>
        internal static void Connect()
        {
            if (voice == null)
            {
                voice = new VoiceClient();
            }
            _ = voice.ConnectAsync(Environment.GetEnvironmentVariable("OBND_MP_VOICE_URL"), ConsistControls.OwnName(), trainId: Program.Connection?.Data?.ID.ToString());
        }

        internal static void DisconnectVoice()
        {
            VoiceClient client = voice;
            voice = null;
            client?.Dispose();
        }

        /// <summary>The label of the channel the radio is tuned to.</summary>
        internal static string CurrentChannelLabel()
        {
            if (voice == null)
            {
                return string.Empty;
            }
            foreach (VoiceChannel channel in voice.AvailableChannels)
            {
                if (channel.Id == voice.CurrentChannel)
                {
                    return channel.Label;
                }
            }
            return voice.CurrentChannel;
        }
    }
}
