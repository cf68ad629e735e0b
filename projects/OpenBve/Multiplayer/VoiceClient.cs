/*
 * Keeps a voice radio session over one WebSocket. ConnectAsync stores normalized settings, and
 * ConnectInternalAsync opens the socket, starts ReceiveLoopAsync and sends a join message. Text
 * frames are parsed as JSON in ProcessMessage, which updates peer, channel, push-to-talk,
 * private-call and emergency state, raises the change events and writes some outcomes to static
 * RadioOverlay fields. Binary frames are PCM audio that is queued for playback and metered for the
 * waveform. The microphone runs only while the server has granted push-to-talk, and each captured
 * frame is sent as a binary message. A lost link clears session state and schedules up to five
 * delayed reconnects, which Disconnect, a kick or Dispose stop by setting the manual-stop flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace OpenBve.Multiplayer
{
/// <summary>
/// WebSocket client for the voice relay, covering voice, push-to-talk,
/// private calls and emergency alerts.
/// </summary>
internal class VoiceClient : IDisposable
{
/// <summary>
/// Raised with the speaker's display name when a tx-state message arrives (null when nobody is
/// talking) and with null when the link is lost; handlers run on the thread that processed the
/// message.
/// </summary>
public event Action<string> SpeakerChanged;
public event Action<VoiceConnectionStatus> StatusChanged;
public event Action<IReadOnlyCollection<VoicePeer>> PeersChanged;
public event Action<bool> PttStateChanged;

/// <summary>
/// Moves through Ringing, Incoming and Active only on server messages; the local request and accept
/// methods just send and wait for the reply.
/// </summary>
public PrivateCallState CallState { get; private set; }

public string CallPeer { get; private set; }

/// <summary>
/// Holds the last failure text. ClearPrivateCall does not reset it, so a failure message outlives
/// the call state until the next request or call event.
/// </summary>
public string CallMessage { get; private set; }

public bool EmergencyActive { get; private set; }

public bool EmergencyIsSelf { get; private set; }

public string EmergencyOperator { get; private set; }
public VoiceConnectionStatus Status { get; private set; }
public string SelfId { get; private set; }
public string SelfName { get; private set; }
public string SelfTrainId { get; private set; }
/// <summary>
/// Used as the requested channel for joins and PTT requests; it is updated locally by SetChannel
/// and overwritten by the server's joined and channel-changed messages.
/// </summary>
public string CurrentChannel { get; private set; } = "operators";
public IReadOnlyList<VoiceChannel> AvailableChannels { get; private set; } = new List<VoiceChannel>();
public string ActiveSpeakerName { get; private set; }
public string ActiveSpeakerTrainId { get; private set; }
public string ActiveSpeakerRole { get; private set; }
public bool ActiveSpeakerIsSelf { get; private set; }
public bool PttGranted { get; private set; }
/// <summary>
/// Set once the fast reconnect loop has used all its attempts, or when the URL cannot be parsed; a
/// successful join or a new ConnectAsync clears it.
/// </summary>
public bool ReconnectExhausted { get; private set; }
/// <summary>
/// Keyed by server peer id with ordinal comparison; cleared on join, on disconnect and on link
/// loss, then refilled from server messages.
/// </summary>
private readonly ConcurrentDictionary<string, VoicePeer> _peers = new ConcurrentDictionary<string, VoicePeer>(StringComparer.Ordinal);
private ClientWebSocket _ws;
private CancellationTokenSource _cts;
/// <summary>
/// Snapshot of the current connection's token, read by SendAsync; CloseSocket resets it to None
/// when the source is cancelled and disposed.
/// </summary>
private CancellationToken _token = CancellationToken.None;
/// <summary>
/// Allows one WebSocket send at a time, because ClientWebSocket supports only one outstanding send.
/// </summary>
private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
private WaveCapture _capture;
private WavePlayback _playback;
/// <summary>
/// 16 kHz, 16-bit, mono PCM, so one second of audio is 16000 × 2 = 32000 bytes.
/// </summary>
internal static readonly WaveFormat AudioFormat = new WaveFormat(16000, 16, 1);
/// <summary>
/// The _last* fields keep the normalized join parameters so that every reconnect repeats the same
/// join without the caller.
/// </summary>
private string _lastVoiceUrl;
private string _lastUsername;
private string _lastRoomId;
private string _lastRole;
private string _lastChannel;
private string _lastTrainId = string.Empty;
private int _reconnectAttempts;
/// <summary>
/// Indexed by the attempt count: attempts 0 to 4 wait 2, 4, 8, 15 and 30 seconds, with larger
/// indexes clamped to the last entry.
/// </summary>
private static readonly TimeSpan[] ReconnectDelays = {
TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)
            };
/// <summary>
/// 0 or 1 flag, switched with Interlocked, marking a delayed reconnect that has not yet started
/// connecting.
/// </summary>
private int _reconnectPending;
/// <summary>
/// Volatile because the receive loop and reconnect tasks read it on background threads while the
/// caller sets it.
/// </summary>
private volatile bool _manualStop;
private const int MaxReconnectAttempts = 5;
/// <summary>
/// Guards swapping _ws, _cts and _token together, so a connect and a close never leave a socket
/// paired with another connection's token.
/// </summary>
private readonly object _connectLock = new object();
/// <summary>
/// Count of binary sends started but not yet finished; OnMicData reads it to decide whether to drop
/// frames.
/// </summary>
private int _pendingSends;
private int _droppedFrames;
private const int MaxPendingSends = 4;
/// <summary>
/// -1 is the value EnsurePlayback treats as the system default when it falls back for output.
/// </summary>
private int _micDeviceIndex = -1;
private int _outDeviceIndex = -1;
private volatile bool _disposed;
/// <summary>
/// Normalizes and stores the parameters, resets the reconnect state and makes one connection
/// attempt. Any retries after that come from ScheduleReconnect.
/// </summary>
public async Task ConnectAsync(string voiceUrl, string username, string roomId = "mta-main", string role = "operator", string trainId = null)
{
if (_disposed)
return;
_lastVoiceUrl = NormalizeUrl(voiceUrl);
_lastUsername = string.IsNullOrWhiteSpace(username) ? "Operator" : username.Trim();
_lastRoomId = string.IsNullOrWhiteSpace(roomId) ? "mta-main" : roomId.Trim();
_lastRole = NormalizeSessionRole(role);
                _lastTrainId = trainId ?? string.Empty;
_lastChannel = NormalizeChannel(CurrentChannel);
// Starting the count at zero gives a fresh call the full five fast attempts again, even after an
// earlier session used them up.
_reconnectAttempts = 0;
_manualStop = false;
ReconnectExhausted = false;
await ConnectInternalAsync().ConfigureAwait(false);
}
/// <summary>
/// Sets the manual-stop flag first, so the receive loop's OnConnectionLost and any pending
/// reconnect task find it and do nothing. Unlike a lost link, it also closes the socket, stops
/// playback and forgets the server-assigned identity.
/// </summary>
public void Disconnect()
{
_manualStop = true;
_reconnectAttempts = 0;
StopAudio();
CloseSocket();
SetStatus(VoiceConnectionStatus.Disconnected);
SelfId = null;
SelfName = null;
ActiveSpeakerName = null;
ActiveSpeakerTrainId = null;
ActiveSpeakerRole = null;
ActiveSpeakerIsSelf = false;
EmergencyActive = false;
EmergencyIsSelf = false;
EmergencyOperator = null;
ClearPrivateCall();
SetPttGranted(false);
_peers.Clear();
RaisePeersChanged();
}
/// <summary>
/// Only asks for the floor. Transmission starts when a ptt-granted message arrives and
/// ProcessMessage starts the microphone. Calls are ignored while disconnected or already granted.
/// </summary>
public void PressPtt(string channel = null)
{
if (Status != VoiceConnectionStatus.Connected || PttGranted)
return;
                // Refuse to ask the server while a spam cooldown is still
                // in effect, and give the courtesy tone immediately.
                if (RadioOverlay.IsPttCoolingDown)
                {
                    RadioOverlay.LastDeniedReason = "spam-cooldown";
                    RadioOverlay.PendingCourtesyTone = true;
                    return;
                }
                // Falls back from the argument to the current channel, then to the last joined
                // channel, and NormalizeChannel maps anything unrecognized to "operators".
                string requestChannel = NormalizeChannel(channel ?? CurrentChannel ?? _lastChannel);
CurrentChannel = requestChannel;
_lastChannel = requestChannel;
FireAndForget(SendJsonAsync(new
{
type = "ptt-request",
payload = new { channel = requestChannel }
}));
}
/// <summary>
/// Local grant state and capture stop first, so the microphone closes even when the link is already
/// down. The release message is sent whenever connected, whether or not a grant was held.
/// </summary>
public void ReleasePtt()
{
if (PttGranted)
{
SetPttGranted(false);
StopMicCapture();
}
if (Status != VoiceConnectionStatus.Connected)
return;
FireAndForget(SendJsonAsync(new
{
type = "ptt-release",
payload = new { }
}));
}
/// <summary>
/// Stored even while offline, because _lastChannel feeds the next join message; the server is told
/// only when connected.
/// </summary>
public void SetChannel(string channelId)
{
CurrentChannel = NormalizeChannel(channelId);
_lastChannel = CurrentChannel;
if (Status == VoiceConnectionStatus.Connected)
{
FireAndForget(SendJsonAsync(new
{
type = "set-channel",
payload = new { channel = CurrentChannel }
}));
}
}
/// <summary>
/// Returns a copy, so callers can enumerate it while the receive loop keeps changing the
/// dictionary.
/// </summary>
public IReadOnlyCollection<VoicePeer> GetPeers()
{
return new List<VoicePeer>(_peers.Values);
}
/// <summary>
/// When the microphone is not running, the new index simply waits for the next StartMicCapture; an
/// open capture is restarted on the new device.
/// </summary>
public void SetMicrophoneDevice(int deviceIndex)
{
if (_micDeviceIndex == deviceIndex)
return;
_micDeviceIndex = deviceIndex;
if (_disposed || _capture == null)
return;
StopMicCapture();
StartMicCapture();
}
private float _playbackVolume = 1f;
/// <summary>
/// Clamps to the range 0 to 1 (for example 1.5 becomes 1 and -0.2 becomes 0) and keeps the value,
/// so that playback streams created later start at this volume.
/// </summary>
public void SetPlaybackVolume(float volume)
{
if (volume < 0f)
{
volume = 0f;
}
if (volume > 1f)
{
volume = 1f;
}
_playbackVolume = volume;
// Read into a local once, so a concurrent swap of _playback to null cannot happen between the
// check and the assignment.
var playback = _playback;
if (playback != null)
{
playback.Volume = volume;
}
}
public void SetSpeakerDevice(int deviceIndex)
{
if (_outDeviceIndex == deviceIndex)
return;
_outDeviceIndex = deviceIndex;
// Tear the current playback stream down and bring it back up on the
// new output device. Incoming frames that land in this window are
// dropped by EnqueuePlayback's null check rather than queued onto a
// stream we are about to throw away.
if (_disposed || _playback == null)
return;
// Swapping to null before disposing is what makes EnqueuePlayback's null check see the gap, so no
// frame reaches the stream being disposed.
var current = System.Threading.Interlocked.Exchange(ref _playback, null);
try
{
current.Dispose();
}
catch (Exception ex)
{
                    Log("[voice] playback device switch: " + ex.Message);
}
EnsurePlayback();
}
/// <summary>
/// Ring buffer of 128 recent peak levels, one per metered frame, shared by incoming playback and
/// outgoing microphone audio under _waveformLock.
/// </summary>
private readonly float[] _waveformLevels = new float[128];
private readonly object _waveformLock = new object();
private DateTime _lastWaveformUtc = DateTime.MinValue;
private int _waveformIndex;
/// <summary>
/// Unrolls the ring from _waveformIndex, which points at the oldest slot, so levels run from oldest
/// to newest, then samples it down. For 32 bars, bar b reads level b × 128 / 32 = 4b, taking every
/// fourth level.
/// </summary>
public float[] GetWaveformSnapshot(int barCount)
{
if (barCount <= 0)
return new float[0];
float[] all;
lock (_waveformLock)
{
// No level pushed in the last 250 ms returns an all-zero array of the requested length, so the
// display falls flat between transmissions.
if ((DateTime.UtcNow - _lastWaveformUtc).TotalMilliseconds > 250)
return new float[barCount]; // stale — nothing audible recently
all = new float[_waveformLevels.Length];
for (int i = 0; i < all.Length; i++)
all[i] = _waveformLevels[(_waveformIndex + i) % all.Length];
}
var bars = new float[barCount];
for (int b = 0; b < barCount; b++)
{
bars[b] = all[b * all.Length / barCount];
}
return bars;
}
/// <summary>
/// Reads the frame as little-endian signed 16-bit samples and stores the peak magnitude scaled to 0
/// to 1. Bytes 0x00 0x40 give 16384, so the level is 0.5. An odd trailing byte is ignored, so a
/// 5-byte count scans 4 bytes.
/// </summary>
private void PushWaveformLevel(byte[] pcm, int count)
{
short peak = 0;
int usable = count - count % 2;
for (int i = 0; i + 1 < usable; i += 2)
{
short s = (short)(pcm[i] | (pcm[i + 1] << 8));
short abs = s < 0 ? (short)-s : s;
if (abs > peak)
peak = abs;
}
float level = peak / 32768f;
lock (_waveformLock)
{
_waveformLevels[_waveformIndex] = level;
_waveformIndex = (_waveformIndex + 1) % _waveformLevels.Length;
_lastWaveformUtc = DateTime.UtcNow;
}
}
/// <summary>
/// Replaces any existing socket with a new one and connects. It then starts the receive loop before
/// sending join, so the server's joined reply is read. Status stays Connecting until HandleJoined
/// sets Connected.
/// </summary>
private async Task ConnectInternalAsync()
{
if (_disposed || _manualStop)
return;
Uri uri;
// A URL that cannot be parsed will never connect, so it is marked exhausted with Error status and
// no reconnect is scheduled.
if (!Uri.TryCreate(_lastVoiceUrl, UriKind.Absolute, out uri))
{
                Log("[voice] invalid voice server url: " + _lastVoiceUrl);
                ReconnectExhausted = true;
SetStatus(VoiceConnectionStatus.Error);
return;
}
ClientWebSocket ws;
CancellationToken token;
lock (_connectLock)
{
// CloseSocket takes _connectLock again; Monitor locks are re-entrant on the same thread, so this
// nested call does not deadlock.
CloseSocket();
_cts = new CancellationTokenSource();
_token = _cts.Token;
_ws = new ClientWebSocket();
_ws.Options.SetRequestHeader("X-OpenBVE-Client", "OpenBVE-VoiceClient/1.0");
_ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
// Local copies keep this attempt working on its own socket and token even if another thread swaps
// the fields during the awaits below.
ws = _ws;
token = _token;
}
if (uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
{
try
{
// Add TLS 1.2 to the allowed protocols for the wss path.
System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
}
catch { }
}
SetStatus(VoiceConnectionStatus.Connecting);
            Log("[voice] attempting connect to " + uri);
try
{
await ws.ConnectAsync(uri, token).ConfigureAwait(false);
                Log("[voice] websocket open");
}
catch (OperationCanceledException)
{
return;
}
catch (Exception ex)
{
                Log("[voice] connect error: " + ex.Message);
SetStatus(VoiceConnectionStatus.Error);
ScheduleReconnect();
return;
}
FireAndForget(ReceiveLoopAsync(ws, token));
await SendJsonAsync(new
{
type = "join",
payload = new
{
room = _lastRoomId,
name = _lastUsername,
role = _lastRole,
channel = _lastChannel,
trainId = _lastTrainId ?? string.Empty,
pairId = "relay"
}
}).ConfigureAwait(false);
}
/// <summary>
/// Reads until cancellation, a non-open socket, a Close frame or an error. Every exit runs
/// OnConnectionLost, which does nothing after a manual stop or dispose.
/// </summary>
private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
{
// A 64 KiB buffer receives each fragment, and fragments build up in a MemoryStream until
// EndOfMessage, so messages of any size arrive whole.
var buffer = new byte[65536];
try
{
while (!ct.IsCancellationRequested)
{
if (ws.State != WebSocketState.Open)
break;
byte[] bytes;
bool isBinary;
using (var builder = new System.IO.MemoryStream())
{
isBinary = false;
while (true)
{
var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
if (result.MessageType == WebSocketMessageType.Close)
return;
// The message type is taken from the last fragment read; binary messages are treated as raw PCM,
// and any other message is decoded as UTF-8 JSON.
isBinary = result.MessageType == WebSocketMessageType.Binary;
builder.Write(buffer, 0, result.Count);
if (result.EndOfMessage)
break;
}
bytes = builder.ToArray();
}
if (isBinary)
EnqueuePlayback(bytes);
else
ProcessMessage(System.Text.Encoding.UTF8.GetString(bytes));
}
}
catch (OperationCanceledException)
{
}
catch (ObjectDisposedException)
{
// The socket was closed out from under this loop deliberately
// (Disconnect / CloseSocket).
}
catch (Exception ex)
{
                Log("[voice] receive: " + ex.Message);
}
finally
{
OnConnectionLost();
}
}
/// <summary>
/// Clears everything tied to the dead session, including grant, microphone, speaker, emergency,
/// call and peers, and reports Disconnected before queueing a retry. The socket itself is replaced
/// by the next ConnectInternalAsync.
/// </summary>
private void OnConnectionLost()
{
if (_manualStop || _disposed)
return;
if (PttGranted)
SetPttGranted(false);
StopMicCapture();
ActiveSpeakerName = null;
ActiveSpeakerTrainId = null;
ActiveSpeakerRole = null;
ActiveSpeakerIsSelf = false;
EmergencyActive = false;
EmergencyIsSelf = false;
EmergencyOperator = null;
ClearPrivateCall();
SpeakerChanged?.Invoke(null);
_peers.Clear();
RaisePeersChanged();
SetStatus(VoiceConnectionStatus.Disconnected);
ScheduleReconnect();
}
/// <summary>
/// Malformed JSON is dropped silently, unknown types fall through the switch, and a missing payload
/// becomes an empty object so each handler can index it without null checks.
/// </summary>
private void ProcessMessage(string json)
{
JObject root;
try
{
root = JObject.Parse(json);
}
catch
{
return;
}
var type = root["type"]?.Value<string>();
var payload = root["payload"] as JObject ?? new JObject();
switch (type)
{
case "joined":
HandleJoined(payload);
break;
case "channels-updated":
ParseChannels(payload);
break;
case "emergency-state":
ParseEmergency(payload);
break;
case "emergency-acknowledged":
// This only records the acknowledgement in RadioOverlay, with an empty name when byName is absent;
// the emergency flags here stay unchanged until the next emergency-state message.
RadioOverlay.EmergencyAcknowledged = true;
                    RadioOverlay.EmergencyAcknowledgedBy = payload["byName"]?.Value<string>() ?? string.Empty;
Log("[voice] emergency acknowledged by " + RadioOverlay.EmergencyAcknowledgedBy);
break;
case "private-call-ringing":
CallState = PrivateCallState.Ringing;
CallPeer = DescribeParty(payload["peer"] as JObject);
CallMessage = null;
break;
case "private-call-incoming":
CallState = PrivateCallState.Incoming;
CallPeer = DescribeParty(payload["peer"] as JObject);
CallMessage = null;
break;
case "private-call-started":
CallState = PrivateCallState.Active;
CallPeer = DescribeParty(payload["peer"] as JObject);
CallMessage = null;
Log("[voice] private call up with " + CallPeer);
break;
case "private-call-ended":
Log("[voice] private call ended (" + (payload["reason"]?.Value<string>() ?? "ended") + ")");
ClearPrivateCall();
break;
case "private-call-failed":
CallMessage = payload["message"]?.Value<string>() ?? "Call failed";
Log("[voice] private call failed: " + CallMessage);
ClearPrivateCall();
break;
case "peer-joined":
HandlePeerJoined(payload);
break;
case "peer-left":
HandlePeerLeft(payload);
break;
case "peer-updated":
HandlePeerUpdated(payload);
break;
case "tx-state":
HandleTxState(payload);
break;
case "ptt-granted":
// Grant, revoke and release may name another peer, and only those for this client start or stop
// the microphone.
if (!IsAddressedToSelf(payload))
break;
SetPttGranted(true);
StartMicCapture();
break;
case "ptt-revoked":
case "ptt-released":
if (!IsAddressedToSelf(payload))
break;
SetPttGranted(false);
StopMicCapture();
break;
case "ptt-denied":
string reason = payload["reason"]?.Value<string>() ?? "unspecified";
Log("[voice] ptt denied: " + reason);
// The cooldown deadline is set only when the server gives a positive number of seconds; for
// example, seconds = 10 puts it ten seconds after now.
if (reason == "spam-cooldown")
{
int seconds = payload["seconds"]?.Value<int>() ?? 0;
if (seconds > 0)
{
RadioOverlay.PttCooldownUntilUtc = System.DateTime.UtcNow.AddSeconds(seconds);
}
}
if (reason == "muted")
{
RadioOverlay.IsDispatcherMuted = true;
}
RadioOverlay.LastDeniedReason = reason;
// An emergency denial asks for the emergency-blocked tone and every other reason asks for the
// courtesy tone; either way the local grant is dropped.
if (reason == "emergency")
{
RadioOverlay.PendingEmergencyBlockedTone = true;
}
else
{
RadioOverlay.PendingCourtesyTone = true;
}
SetPttGranted(false);
StopMicCapture();
break;
case "ptt-cooldown":
{
int seconds = payload["seconds"]?.Value<int>() ?? 0;
RadioOverlay.LastDeniedReason = "spam-cooldown";
// A missing or non-positive duration sets the deadline to DateTime.MinValue, a moment already
// past.
RadioOverlay.PttCooldownUntilUtc = seconds > 0
? System.DateTime.UtcNow.AddSeconds(seconds)
: System.DateTime.MinValue;
Log("[voice] ptt cooldown: " + seconds + "s");
SetPttGranted(false);
StopMicCapture();
break;
}
case "ptt-queued":
RadioOverlay.LastDeniedReason = "queued";
RadioOverlay.PendingCourtesyTone = true;
SetPttGranted(false);
StopMicCapture();
break;
case "mute-state":
// A missing muted field counts as unmuted, and unmuting also clears the last denial reason shown
// to the user.
RadioOverlay.IsDispatcherMuted = payload["muted"]?.Value<bool>() ?? false;
                    RadioOverlay.MutedByName = payload["byName"]?.Value<string>() ?? string.Empty;
if (RadioOverlay.IsDispatcherMuted)
{
SetPttGranted(false);
StopMicCapture();
}
else
{
RadioOverlay.LastDeniedReason = string.Empty;
}
Log("[voice] dispatcher mute: " + RadioOverlay.IsDispatcherMuted);
break;
case "channel-changed":
if (!IsAddressedToSelf(payload))
break;
// A missing channel keeps the current one; the value is not passed through NormalizeChannel, so
// server channel ids are stored as sent.
CurrentChannel = payload["channel"]?.Value<string>() ?? CurrentChannel;
_lastChannel = CurrentChannel;
break;
case "train-id-assigned":
{
string assignedTrainId = payload["trainId"]?.Value<string>();
if (string.IsNullOrEmpty(assignedTrainId))
break;
SelfTrainId = assignedTrainId;
// Also stored as the join train id, so a reconnect rejoins with the id the server assigned.
_lastTrainId = assignedTrainId;
string assignedBy = payload["byName"]?.Value<string>();
Log("[voice] TID assigned: " + assignedTrainId + (string.IsNullOrEmpty(assignedBy) ? string.Empty : " (by " + assignedBy + ")"));
break;
}
case "kicked":
Log("[voice] kicked");
// Disconnect sets the manual-stop flag, so a kick is never followed by an automatic reconnect.
Disconnect();
break;
case "error":
                    Log("[voice] server: " + (payload["message"]?.Value<string>() ?? "unknown error"));
break;
}
}
/// <summary>
/// Looks for a target in id, then speakerId, then peerId. A message without one counts as addressed
/// to everyone, while a targeted message that arrives before the join has bound SelfId is ignored.
/// </summary>
private bool IsAddressedToSelf(JObject pl)
{
var target = pl["id"]?.Value<string>()
?? pl["speakerId"]?.Value<string>()
?? pl["peerId"]?.Value<string>();
if (string.IsNullOrEmpty(target))
return true; // no addressee on the wire
if (string.IsNullOrEmpty(SelfId))
return false; // we have no identity bound yet
return string.Equals(target, SelfId, StringComparison.Ordinal);
}
/// <summary>
/// Handles the server's join reply by rebuilding identity, mute state, peers, channels and any
/// running emergency. Only a successful join resets the reconnect counter, so the counter measures
/// attempts since the last successful join.
/// </summary>
private void HandleJoined(JObject pl)
{
var self = pl["self"] as JObject;
SelfId = self?["id"]?.Value<string>();
SelfName = self?["name"]?.Value<string>() ?? _lastUsername;
SelfTrainId = self?["trainId"]?.Value<string>();
CurrentChannel = self?["channel"]?.Value<string>() ?? _lastChannel ?? "operators";
_lastChannel = CurrentChannel;
RadioOverlay.IsDispatcherMuted = self?["muted"]?.Value<bool?>() ?? false;
RadioOverlay.MutedByName = self?["mutedBy"]?.Value<string>() ?? string.Empty;
RadioOverlay.LastDeniedReason = string.Empty;
RadioOverlay.HasEverConnected = true;
// The server is told to refuse calls on every join when the overlay disallows them, since that
// preference is not part of the join message.
if (!RadioOverlay.AllowPrivateCalls)
{
SetAllowCalls(false);
}
_peers.Clear();
var peers = pl["peers"] as JArray;
if (peers != null)
{
foreach (var p in peers)
{
var peer = ParsePeer(p as JObject);
if (peer != null)
_peers[peer.Id] = peer;
}
}
// Channels and emergency are read from the same payload as the peers, so the emergency role lookup
// can find peers that were just loaded.
ParseChannels(pl);
var emergency = pl["emergency"] as JObject;
if (emergency != null)
{
ParseEmergency(emergency);
}
_reconnectAttempts = 0;
ReconnectExhausted = false;
SetStatus(VoiceConnectionStatus.Connected);
            Log("[voice] joined room as " + SelfId + " (" + SelfName + ") on channel " + CurrentChannel);
// Playback opens only once a session is joined, and audio arriving before that is dropped in
// EnqueuePlayback.
EnsurePlayback();
RaisePeersChanged();
}
/// <summary>
/// The train id is trimmed and sent; the outcome arrives later as private-call-ringing or
/// private-call-failed.
/// </summary>
public void RequestPrivateCall(string trainId)
{
if (Status != VoiceConnectionStatus.Connected)
return;
if (string.IsNullOrWhiteSpace(trainId))
return;
CallMessage = null;
FireAndForget(SendJsonAsync(new
{
type = "private-call-request",
payload = new { trainId = trainId.Trim() }
}));
}
/// <summary>
/// Accept and decline apply only to an incoming call; CallState changes only when the server
/// answers.
/// </summary>
public void AcceptPrivateCall()
{
if (CallState != PrivateCallState.Incoming)
return;
FireAndForget(SendJsonAsync(new { type = "private-call-accept", payload = new { } }));
}
public void DeclinePrivateCall()
{
if (CallState != PrivateCallState.Incoming)
return;
FireAndForget(SendJsonAsync(new { type = "private-call-decline", payload = new { } }));
}
/// <summary>
/// Sent without checking the connection; SendAsync skips it when the socket is not open.
/// </summary>
public void SetAllowCalls(bool allow)
{
FireAndForget(SendJsonAsync(new { type = "set-allow-calls", payload = new { allow } }));
}
public void EndPrivateCall()
{
if (CallState == PrivateCallState.None)
return;
FireAndForget(SendJsonAsync(new { type = "private-call-end", payload = new { } }));
}
private void ClearPrivateCall()
{
CallState = PrivateCallState.None;
CallPeer = null;
}
/// <summary>
/// A train id wins over a name: a party with trainId "7" is shown as "Train 7". Otherwise the name
/// is used, and "unknown unit" covers a missing party or name.
/// </summary>
private static string DescribeParty(JObject party)
{
if (party == null)
return "unknown unit";
var tid = party["trainId"]?.Value<string>();
if (!string.IsNullOrEmpty(tid))
return "Train " + tid;
return party["name"]?.Value<string>() ?? "unknown unit";
}
public void SetEmergency(bool active)
{
if (Status != VoiceConnectionStatus.Connected)
return;
FireAndForget(SendJsonAsync(new { type = "emergency-set", payload = new { active } }));
}
public void AcknowledgeEmergency()
{
if (Status != VoiceConnectionStatus.Connected)
return;
FireAndForget(SendJsonAsync(new { type = "emergency-acknowledge", payload = new { } }));
}
/// <summary>
/// An inactive state clears the raiser and acknowledgement. An active one records acknowledgement
/// and tone length, using 20 seconds when toneSeconds is missing or not positive, and builds a
/// display label.
/// </summary>
private void ParseEmergency(JObject pl)
{
bool active = pl["active"]?.Value<bool>() ?? false;
EmergencyActive = active;
if (!active)
{
EmergencyIsSelf = false;
EmergencyOperator = null;
                RadioOverlay.EmergencyAcknowledged = false;
                RadioOverlay.EmergencyAcknowledgedBy = string.Empty;
                Log("[voice] emergency cleared");
return;
}
RadioOverlay.EmergencyAcknowledged = pl["acknowledged"]?.Value<bool>() ?? false;
double tone = pl["toneSeconds"]?.Value<double>() ?? 0;
RadioOverlay.EmergencyToneSeconds = tone > 0 ? tone : 20;
var opId = pl["operatorId"]?.Value<string>();
// Without a bound SelfId the emergency is never treated as our own, even when operatorId is empty
// too.
EmergencyIsSelf = !string.IsNullOrEmpty(SelfId) && string.Equals(opId, SelfId, StringComparison.Ordinal);
string trainId = pl["trainId"]?.Value<string>();
string opName = pl["operatorName"]?.Value<string>();
// The role word comes from the raiser's peer entry, from our own session role when we raised it,
// or stays "Operator" when the raiser is unknown.
string roleWord = "Operator";
if (!string.IsNullOrEmpty(opId))
{
if (_peers.TryGetValue(opId, out var peer))
roleWord = RadioOverlay.RoleWord(peer.Role);
else if (string.Equals(opId, SelfId, StringComparison.Ordinal))
roleWord = RadioOverlay.RoleWord(_lastRole);
}
EmergencyOperator = RadioOverlay.DescribeRoleAndUnit(roleWord, opName, trainId);
                Log("[voice] EMERGENCY raised by " + EmergencyOperator);
}
/// <summary>
/// A payload without a channels array leaves the list unchanged. Otherwise the list is replaced as
/// a whole: entries without an id are skipped, the label defaults to the id and allowed defaults to
/// true.
/// </summary>
private void ParseChannels(JObject pl)
{
var chans = pl["channels"] as JArray;
if (chans == null)
return;
var list = new System.Collections.Generic.List<VoiceChannel>();
foreach (var c in chans)
{
var obj = c as JObject;
var id = obj?["id"]?.Value<string>();
if (string.IsNullOrEmpty(id))
continue;
list.Add(new VoiceChannel
{
Id = id,
Label = obj["label"]?.Value<string>() ?? id,
Allowed = obj["allowed"]?.Value<bool>() ?? true
});
}
AvailableChannels = list;
}
private void HandlePeerJoined(JObject pl)
{
var peer = ParsePeer(pl);
if (peer != null)
{
_peers[peer.Id] = peer;
RaisePeersChanged();
}
}
private void HandlePeerLeft(JObject pl)
{
var id = pl["id"]?.Value<string>();
if (string.IsNullOrEmpty(id))
return;
VoicePeer removed;
if (_peers.TryRemove(id, out removed))
RaisePeersChanged();
}
/// <summary>
/// Merges only the fields the message carries and keeps the rest. An update for an unknown id is
/// treated as a join, so a missed peer-joined still yields an entry.
/// </summary>
private void HandlePeerUpdated(JObject pl)
{
var id = pl["id"]?.Value<string>();
if (string.IsNullOrEmpty(id))
return;
VoicePeer peer;
if (_peers.TryGetValue(id, out peer))
{
peer.Name = pl["name"]?.Value<string>() ?? peer.Name;
peer.Role = pl["role"]?.Value<string>() ?? peer.Role;
peer.Rank = pl["rank"]?.Value<string>() ?? peer.Rank;
peer.Channel = pl["channel"]?.Value<string>() ?? peer.Channel;
peer.TrainId = pl["trainId"]?.Value<string>() ?? peer.TrainId;
RaisePeersChanged();
}
else
{
var created = ParsePeer(pl);
if (created != null)
{
_peers[created.Id] = created;
RaisePeersChanged();
}
}
}
/// <summary>
/// An inactive state clears the speaker fields and every peer's speaking flag. An active one
/// resolves name, train id and role from SelfName, the peer list or, for an unknown peer, the raw
/// speaker id.
/// </summary>
private void HandleTxState(JObject pl)
{
bool active = pl["active"]?.Value<bool>() ?? false;
string speakerId = pl["speakerId"]?.Value<string>() ?? string.Empty;
string name = null;
string trainId = null;
string role = null;
bool isDispatcher = false;
bool isSelf = string.Equals(speakerId, SelfId, StringComparison.Ordinal);
if (active && !string.IsNullOrEmpty(speakerId))
{
bool found = _peers.TryGetValue(speakerId, out var p);
name = isSelf ? SelfName : (found ? p.Name : speakerId);
if (!isSelf && found)
{
trainId = p.TrainId;
role = p.Role;
isDispatcher = global::Multiplayer.Overlay.RadioOverlayHelpers.IsDispatcherRole(p.Role);
}
else if (isSelf)
{
trainId = SelfTrainId;
role = _lastRole;
}
}
ActiveSpeakerRole = RadioOverlay.RoleWord(role);
RadioOverlay.DispatcherIsSpeaking = isDispatcher;
ActiveSpeakerName = name;
ActiveSpeakerTrainId = trainId;
ActiveSpeakerIsSelf = active && isSelf;
SpeakerChanged?.Invoke(name);
foreach (var p in _peers.Values)
p.IsSpeaking = active && string.Equals(p.Id, speakerId, StringComparison.Ordinal);
RaisePeersChanged();
}
/// <summary>
/// Does nothing when a stream already exists. If the chosen device fails, it tries the system
/// default (-1) once; if that also fails, _playback stays null and incoming audio is dropped.
/// </summary>
private void EnsurePlayback()
{
if (_playback != null || _disposed)
return;
try
{
var playback = new WavePlayback(_outDeviceIndex) { Volume = _playbackVolume };
playback.Start();
_playback = playback;
Log("[voice] playback started on device " + _outDeviceIndex);
}
catch (Exception ex)
{
                    Log("[voice] playback unavailable on device " + _outDeviceIndex + ": " + ex.Message);
                    // A saved output device may refuse to open while the
                    // system default is still usable — fall back once
                    // before giving up on playback.
                    if (_outDeviceIndex != -1)
                    {
                        try
                        {
                            var fallback = new WavePlayback(-1) { Volume = _playbackVolume };
                            fallback.Start();
                            _playback = fallback;
                            Log("[voice] playback fell back to the system default device");
                        }
                        catch (Exception ex2)
                        {
                            Log("[voice] playback unavailable on system default either: " + ex2.Message);
                        }
                    }
                }
}
private void EnqueuePlayback(byte[] pcm)
{
// Read once into a local so a concurrent swap to null cannot reach the Enqueue call below.
var player = _playback;
if (player == null || pcm == null || pcm.Length == 0)
{
                    if (player == null && pcm != null && pcm.Length > 0)
                        LogThrottled(ref _lastDroppedPlaybackLogUtc,
                            "[voice] dropping incoming audio — no playback device is open");
return;
}
// Metered before queueing so the waveform shows incoming speech alongside our own transmissions.
PushWaveformLevel(pcm, pcm.Length);
try
{
player.Enqueue(pcm);
}
catch (ObjectDisposedException)
{
// Disconnect / reconnect / device switch disposed this stream
// mid-delivery; the frame is just dropped.
}
catch (Exception ex)
{
                    Log("[voice] playback: " + ex.Message);
}
}
/// <summary>
/// The handler is attached before Start so early buffers are not missed, and _capture is set only
/// after Start succeeds, so a failed start leaves the field null and a later call can retry.
/// </summary>
private void StartMicCapture()
{
if (_capture != null || _disposed)
return;
try
{
var capture = new WaveCapture();
capture.DataAvailable += OnMicData;
capture.Start(_micDeviceIndex);
_capture = capture;
                    Log("[voice] microphone started");
}
catch (Exception ex)
{
_capture = null;
                    Log("[voice] microphone unavailable: " + ex.Message);
}
}
private void StopMicCapture()
{
// The atomic swap lets concurrent stop calls race safely: only the caller that got the instance
// detaches and disposes it.
var capture = System.Threading.Interlocked.Exchange(ref _capture, null);
if (capture == null)
return;
capture.DataAvailable -= OnMicData;
try
{
capture.Dispose();
}
catch (Exception ex)
{
                    Log("[voice] microphone stop: " + ex.Message);
}
}
/// <summary>
/// Captured buffers are forwarded only while the grant holds. Each frame goes through
/// RadioAudioProcessor, then the waveform meter, before it is sent.
/// </summary>
private void OnMicData(byte[] pcm, int count)
{
if (!PttGranted || count <= 0)
return;
RadioAudioProcessor.Process(pcm, count);
PushWaveformLevel(pcm, count);
var ws = _ws;
if (ws == null || ws.State != WebSocketState.Open)
return;
            // Adaptive quality: if too many upstream frames are still
            // waiting to be sent, drop this one instead of letting the
            // backlog grow.
            if (Interface.CurrentOptions.RadioAdaptiveQuality
                && System.Threading.Interlocked.CompareExchange(ref _pendingSends, 0, 0) > MaxPendingSends)
            {
                System.Threading.Interlocked.Increment(ref _droppedFrames);
                return;
            }
            // Copy the frame out of the capture's reusable read buffer —
            // the actual send runs on a background task and must not see
            // the buffer be overwritten by the next read.
            var frame = new byte[count];
            System.Buffer.BlockCopy(pcm, 0, frame, 0, count);
            // Incremented before the send task starts so the next frame already sees it;
            // SendBinaryTrackedAsync decrements it when the send ends, whether or not it
            // succeeded.
            System.Threading.Interlocked.Increment(ref _pendingSends);
            FireAndForget(SendBinaryTrackedAsync(frame));
}
/// <summary>
/// Running total of frames dropped by adaptive quality; in this class it only ever grows.
/// </summary>
public int DroppedFrames => System.Threading.Interlocked.CompareExchange(ref _droppedFrames, 0, 0);
private async Task SendBinaryTrackedAsync(byte[] frame)
{
try
{
await SendBinaryAsync(frame).ConfigureAwait(false);
}
finally
{
System.Threading.Interlocked.Decrement(ref _pendingSends);
}
}
/// <summary>
/// Stops capture, then takes playback out of the field before disposing it, so EnqueuePlayback
/// stops using it first.
/// </summary>
private void StopAudio()
{
StopMicCapture();
var player = System.Threading.Interlocked.Exchange(ref _playback, null);
if (player == null)
return;
try
{
player.Dispose();
}
catch (Exception ex)
{
                    Log("[voice] playback stop: " + ex.Message);
}
}
private async Task SendJsonAsync(object payload)
{
var json = JsonConvert.SerializeObject(payload);
var bytes = System.Text.Encoding.UTF8.GetBytes(json);
await SendAsync(bytes, WebSocketMessageType.Text).ConfigureAwait(false);
}
private Task SendBinaryAsync(byte[] pcm)
{
return SendAsync(pcm, WebSocketMessageType.Binary);
}
/// <summary>
/// Returns quietly when disposed, with no socket or a socket that is not open. After waiting for
/// the lock it checks the state again, because the socket may have closed while this send waited.
/// </summary>
private async Task SendAsync(byte[] bytes, WebSocketMessageType messageType)
{
var ws = _ws;
if (_disposed || ws == null || ws.State != WebSocketState.Open)
return;
// Token snapshot taken before waiting, so CloseSocket's cancel also ends a send still queued on
// the lock.
var token = _token;
try
{
await _sendLock.WaitAsync(token).ConfigureAwait(false);
}
catch (OperationCanceledException)
{
return;
}
catch (ObjectDisposedException)
{
return;
}
try
{
if (ws.State != WebSocketState.Open)
return;
await ws.SendAsync(new ArraySegment<byte>(bytes), messageType, true, token).ConfigureAwait(false);
}
catch (OperationCanceledException)
{
}
catch (ObjectDisposedException)
{
return;
}
catch (Exception ex)
{
                // A failed audio frame is logged throttled rather than
                // per frame.
                if (messageType == WebSocketMessageType.Text)
                {
                    Log("[voice] send: " + ex.Message);
                }
                else
                {
                    LogThrottled(ref _lastSendErrorLogUtc, "[voice] audio send failing: " + ex.Message);
                }
}
finally
{
// Dispose() may already have disposed _sendLock while this send
// was still in flight.
try
{
_sendLock.Release();
}
catch (ObjectDisposedException)
{
}
}
}
/// <summary>
/// The continuation runs only on failure and reads Exception, which marks the fault as observed so
/// it is not reported as unobserved later.
/// </summary>
private static void FireAndForget(Task task)
{
if (task == null)
return;
task.ContinueWith(t =>
{
var ex = t.Exception;
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}
/// <summary>
/// Swaps the connection fields out under the lock and tears them down outside it. Cancelling first
/// stops pending receives and sends, and Abort closes the socket without a close handshake. It is
/// safe to call with nothing open.
/// </summary>
private void CloseSocket()
{
CancellationTokenSource cts;
ClientWebSocket ws;
lock (_connectLock)
{
cts = _cts;
_cts = null;
ws = _ws;
_ws = null;
_token = CancellationToken.None;
}
if (cts != null)
{
try
{
cts.Cancel();
}
catch (ObjectDisposedException)
{
}
try
{
cts.Dispose();
}
catch (ObjectDisposedException)
{
}
}
if (ws == null)
return;
try
{
ws.Abort();
}
catch
{
}
try
{
ws.Dispose();
}
catch
{
}
}
/// <summary>
/// Raises StatusChanged only on a real change, on the calling thread, which is often the receive
/// loop or a reconnect task.
/// </summary>
private void SetStatus(VoiceConnectionStatus s)
{
if (Status == s)
return;
Status = s;
StatusChanged?.Invoke(s);
}
/// <summary>
/// Raises PttStateChanged only when the value actually flips, so repeated revoke or deny messages
/// give one event.
/// </summary>
private void SetPttGranted(bool g)
{
if (PttGranted == g)
return;
PttGranted = g;
PttStateChanged?.Invoke(g);
}
/// <summary>
/// Handlers get a fresh copy of the peers, so they can keep or enumerate it while the receive loop
/// keeps changing the dictionary.
/// </summary>
private void RaisePeersChanged()
{
var handler = PeersChanged;
if (handler == null)
return;
handler(new List<VoicePeer>(_peers.Values));
}
/// <summary>
/// Logging failures are swallowed so that writing the log can never break the receive or send
/// paths.
/// </summary>
private static void Log(string message)
{
try
{
Program.FileSystem.AppendToLogFile(message, true);
}
catch
{
}
}
private DateTime _lastDroppedPlaybackLogUtc = DateTime.MinValue;
private DateTime _lastSendErrorLogUtc = DateTime.MinValue;
private static readonly TimeSpan LogThrottleInterval = TimeSpan.FromSeconds(10);
/// <summary>
/// Logs at most once per 10 seconds for each timestamp field passed by reference. The first call
/// always logs, because the field starts at DateTime.MinValue.
/// </summary>
private static void LogThrottled(ref DateTime lastLogUtc, string message)
{
var now = DateTime.UtcNow;
if (now - lastLogUtc < LogThrottleInterval)
return;
lastLogUtc = now;
Log(message);
}
private static string NormalizeUrl(string url)
{
if (string.IsNullOrWhiteSpace(url))
return "ws://localhost:8080";
var value = url.Trim();
if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
return "ws://" + value.Substring(7);
if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
return "wss://" + value.Substring(8);
if (value.IndexOf("://", StringComparison.Ordinal) < 0)
return "ws://" + value;
return value;
}
/// <summary>
/// Trims and lower-cases the role, so " Admin " gives "admin"; any value other than listener, mod
/// or admin becomes "operator".
/// </summary>
private static string NormalizeSessionRole(string role)
{
if (string.IsNullOrWhiteSpace(role))
return "operator";
var value = role.Trim().ToLowerInvariant();
if (value == "listener" || value == "mod" || value == "admin")
return value;
return "operator";
}
/// <summary>
/// Trims and lower-cases the channel and accepts only the four listed ids; blank or any other value
/// becomes "operators".
/// </summary>
private static string NormalizeChannel(string channel)
{
if (string.IsNullOrWhiteSpace(channel))
return "operators";
var value = channel.Trim().ToLowerInvariant();
if (value == "a1-irt" || value == "b1-bmt" || value == "b2-ind" || value == "y-yard")
return value;
return "operators";
}
/// <summary>
/// Returns null when there is no object or no id, so callers skip such entries. Missing fields
/// default to the id as name, "operator", "t1", an empty train id and "operators".
/// </summary>
private static VoicePeer ParsePeer(JObject obj)
{
if (obj == null)
return null;
var id = obj["id"]?.Value<string>();
if (string.IsNullOrEmpty(id))
return null;
return new VoicePeer
{
Id = id,
Name = obj["name"]?.Value<string>() ?? id,
Role = obj["role"]?.Value<string>() ?? "operator",
Rank = obj["rank"]?.Value<string>() ?? "t1",
TrainId = obj["trainId"]?.Value<string>() ?? string.Empty,
Channel = obj["channel"]?.Value<string>() ?? "operators"
};
}
/// <summary>
/// Queues one delayed ConnectInternalAsync on the thread pool, waiting as long as the attempt table
/// gives. For example, a third consecutive failure (count 2) waits 8 seconds and raises the count
/// to 3.
/// </summary>
private void ScheduleReconnect()
{
if (_disposed || _manualStop || string.IsNullOrEmpty(_lastVoiceUrl))
return;
if (_reconnectAttempts >= MaxReconnectAttempts)
{
// One-shot signal that the fast loop has given up, so callers can
// stop reporting a link problem before the slow retry timer next
// fires.
if (!ReconnectExhausted)
{
ReconnectExhausted = true;
Log("[voice] fast reconnect exhausted after " + MaxReconnectAttempts + " attempts — handing off to the slow retry loop");
}
return;
}
// Only one delayed reconnect at a time. Without this guard a burst of
// connection-lost notifications spawns parallel ConnectInternalAsync
// calls that each tear down the other's socket.
if (Interlocked.CompareExchange(ref _reconnectPending, 1, 0) != 0)
return;
var delay = ReconnectDelays[Math.Min(_reconnectAttempts, ReconnectDelays.Length - 1)];
_reconnectAttempts++;
            Log("[voice] reconnect in " + delay.TotalSeconds + "s (" + _reconnectAttempts + "/" + MaxReconnectAttempts + ")");
_ = Task.Run(async () =>
{
try
{
await Task.Delay(delay).ConfigureAwait(false);
}
finally
{
// The pending flag is cleared right after the delay, even if the delay throws, so a failure in the
// connect below can schedule the next attempt.
Interlocked.Exchange(ref _reconnectPending, 0);
}
if (_disposed || _manualStop)
return;
// Skips the attempt when the caller has already connected again during the delay.
if (Status == VoiceConnectionStatus.Connected || Status == VoiceConnectionStatus.Connecting)
return;
try
{
await ConnectInternalAsync().ConfigureAwait(false);
}
catch (Exception ex)
{
                    Log("[voice] reconnect failed: " + ex.Message);
}
});
}
/// <summary>
/// Sets the disposed flag first so callbacks and pending reconnects bail out. It then tears down
/// the session and finally disposes the send lock; a second call does nothing.
/// </summary>
public void Dispose()
{
if (_disposed)
return;
_disposed = true;
Disconnect();
try
{
_sendLock.Dispose();
}
catch
{
}
}
}
}
