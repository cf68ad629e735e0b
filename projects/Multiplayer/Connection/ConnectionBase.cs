using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Multiplayer.Data;
using System.Diagnostics;
using System.Collections.Concurrent;
using Multiplayer.Diagnostics;

namespace Multiplayer.Connection
{
    public abstract class ConnectionBase : IDisposable 
    {
        public static int DataBufferSize { get; private set; } = 8*1024;


        public TcpClient Socket { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>Why this connection ended, once it has.</summary>
        public DisconnectKind DisconnectKind { get; private set; }

        /// <summary>Detail for <see cref="DisconnectKind"/>, such as the exception message.</summary>
        public string DisconnectDetail { get; private set; }

        /// <summary>True once a disconnect has been requested.</summary>
        public bool IsDisconnectRequested => IsDisconnecting;

        public delegate void OnDisconnectDelegate();
        public delegate void OnDisconnectStartedDelegate();
        public delegate void OnErrorDelegate(Exception e);
        public delegate void OnPacketsReceivedDelegate();

        public OnDisconnectDelegate OnDisconnect;

        public OnDisconnectStartedDelegate OnDisconnectStarted;

        public OnErrorDelegate OnException;

        public OnErrorDelegate OnReadException;

        public OnErrorDelegate OnWriteException;

        public OnErrorDelegate OnProcessException;

        public OnPacketsReceivedDelegate OnPacketsReceived;

        private Dictionary<PacketType, List<CommandBase>> commands = new Dictionary<PacketType, List<CommandBase>>();

        private ConnectionReader reader;
        private ConnectionWriter writer;

        private object LockObject = new object();

        /// <summary>Set once a disconnect has been requested; incoming packets are then no longer processed.</summary>
        private volatile bool IsDisconnecting = false;
        /// <summary>Reader and writer threads and socket already torn down for this disconnect (process loop may run several actions in one cycle).</summary>
        private bool disconnectTeardownComplete;
        /// <summary>Set to stop applying ordinary packets; they are discarded instead (the connection is still maintained).</summary>
        private volatile bool packetsHeld;

        private ConcurrentQueue<Action> actionsProcessingQueue = new ConcurrentQueue<Action>();

        /// <summary>Stopwatch ticks when the outstanding keep-alive ping was sent, or 0 when there is none.</summary>
        private long checkSentTicks;
        private int roundTripMs = -1;

        public ConnectionBase(TcpClient socket)
        {
            Socket = socket;
            OnDisconnect = delegate { };
            OnDisconnectStarted = delegate { };
            OnException = delegate { };

            OnReadException = delegate { };
            OnWriteException = delegate { };
            OnProcessException = delegate { };

            OnPacketsReceived = delegate { };


            reader = new ConnectionReader(this);
            writer = new ConnectionWriter(this);

            OnReadException += e =>
            {
                Disconnect(KindOf(e), e.Message);
            };

            OnWriteException += e =>
            {
                Disconnect(KindOf(e), e.Message);
            };
            OnProcessException += e =>
            {
                Disconnect(DisconnectKind.Error, e.Message);
            };

            reader.Initialize();
            writer.Initialize();
            RegisterPacketCommand(PacketType.ConnectionCheck, new ConnectionCheckCommand(this));

            IsConnected = true;
        }

        ~ConnectionBase()
        {
            Disconnect();
            ProcessActions(int.MaxValue, int.MaxValue);
        }

        /// <summary>
        /// Encode and send the packet to the network
        /// </summary>
        /// <param name="packet"></param>
        public virtual void SendData(Packet packet)
        {
            writer.Write(packet);
        }

        /// <summary>Last measured round trip to the far end, in whole milliseconds. -1 until one has been taken.</summary>
        public int RoundTripMs => Volatile.Read(ref roundTripMs);

        /// <summary>
        /// Start a keep-alive ping. Also restarts the clock on it.
        /// </summary>
        public void SendConnectionCheck()
        {
            Volatile.Write(ref checkSentTicks, Stopwatch.GetTimestamp());
            SendData(PacketBuilder.Init().SetType(PacketType.ConnectionCheck).Build());
        }

        /// <summary>
        /// Send a keep-alive ping unless one is already outstanding. True if one was sent.
        /// </summary>
        public bool TrySendTimedConnectionCheck()
        {
            if (Interlocked.CompareExchange(ref checkSentTicks, Stopwatch.GetTimestamp(), 0) != 0)
                return false;

            SendData(PacketBuilder.Init().SetType(PacketType.ConnectionCheck).Build());
            return true;
        }

        /// <summary>
        /// Start a keep-alive ping without restarting the clock already running on it.
        /// </summary>
        /// <remarks>
        /// A retry is the same attempt, so the round trip is still measured from the first ping.
        /// </remarks>
        internal void SendConnectionCheckKeepingClock()
        {
            Interlocked.CompareExchange(ref checkSentTicks, Stopwatch.GetTimestamp(), 0);
            SendData(PacketBuilder.Init().SetType(PacketType.ConnectionCheck).Build());
        }

        /// <summary>
        /// How long the outstanding keep-alive ping has been waiting for an answer, or -1 when there isn't one.
        /// </summary>
        public int PendingConnectionCheckAgeMs
        {
            get
            {
                long sent = Volatile.Read(ref checkSentTicks);
                if (sent == 0)
                    return -1;

                long elapsed = Stopwatch.GetTimestamp() - sent;
                if (elapsed < 0)
                    return 0;

                return (int)Math.Min(elapsed * 1000.0 / Stopwatch.Frequency, int.MaxValue);
            }
        }

        /// <summary>Record the round trip of the outstanding keep-alive ping and clear it, so another can be sent.</summary>
        internal void NoteConnectionCheckResponse()
        {
            long sent = Volatile.Read(ref checkSentTicks);
            if (sent == 0)
                return;

            Volatile.Write(ref checkSentTicks, 0);

            long elapsed = Stopwatch.GetTimestamp() - sent;
            if (elapsed < 0)
                return;

            double ms = elapsed * 1000.0 / Stopwatch.Frequency;
            Volatile.Write(ref roundTripMs, (int)Math.Round(Math.Min(ms, int.MaxValue)));
        }

        /// <summary>
        /// Run the read worker in the current thread or a new background thread
        /// </summary>
        /// <param name="async"></param>
        public void Run(bool async = true)
        {
            reader.Run(async);
        }

        /// <summary>
        /// Process the actions for all the incoming packets in the queue and fire the callbacks
        /// </summary>
        public void ProcessActions(int maxDeferredActions = int.MaxValue, int maxPackets = int.MaxValue)
        {
            var lockWait = Stopwatch.StartNew();
            lock (LockObject)
            {
                lockWait.Stop();
                if (lockWait.Elapsed.TotalMilliseconds >= 5)
                    MultiplayerHitchLog.WriteAlways("ProcessActions lock wait " + lockWait.Elapsed.TotalMilliseconds.ToString("F1") + "ms");

                try
                {
                    if (IsDisconnecting)
                    {
                        if (!disconnectTeardownComplete)
                            RunDisconnectTeardown();

                        for (int i = 0; i < maxDeferredActions && actionsProcessingQueue.TryDequeue(out Action action); i++)
                            action.Invoke();
                        return;
                    }

                    var packetSw = Stopwatch.StartNew();
                    int packetCount = 0;
                    var packetTypes = new Dictionary<PacketType, int>();
                    while (packetCount < maxPackets && !IsDisconnecting && !packetsHeld && reader.TryDequeuePacket(out Packet pk))
                    {
                        packetCount++;
                        if (commands.ContainsKey(pk.Type))
                        {
                            if (!packetTypes.ContainsKey(pk.Type))
                                packetTypes[pk.Type] = 0;
                            packetTypes[pk.Type]++;

                            var handlerSw = Stopwatch.StartNew();
                            foreach (CommandBase command in commands[pk.Type])
                                command.Invoke(pk);
                            handlerSw.Stop();
                            if (handlerSw.Elapsed.TotalMilliseconds >= 5)
                                MultiplayerHitchLog.WriteAlways("packet " + pk.Type + " handler " + handlerSw.Elapsed.TotalMilliseconds.ToString("F1") + "ms");
                        }
                    }

                    if (packetsHeld)
                    {
                        while (reader.TryDequeuePacket(out Packet _))
                        {
                        }
                    }

                    packetSw.Stop();
                    if (packetCount > 0)
                    {
                        var sb = new System.Text.StringBuilder();
                        sb.Append("ProcessActions packets=").Append(packetCount).Append(" in ")
                          .Append(packetSw.Elapsed.TotalMilliseconds.ToString("F1")).Append("ms [");
                        bool first = true;
                        foreach (KeyValuePair<PacketType, int> kv in packetTypes)
                        {
                            if (!first) sb.Append(", ");
                            first = false;
                            sb.Append(kv.Key).Append('=').Append(kv.Value);
                        }
                        sb.Append("]")
                          .Append(" deferredQueue~").Append(actionsProcessingQueue.Count)
                          .Append(" pendingPkts~").Append(reader.GetPendingPacketCount());

                        MultiplayerHitchLog.LogDuration(
                            sb.ToString(),
                            packetSw.Elapsed.TotalMilliseconds,
                            packetCount >= 10 || packetSw.Elapsed.TotalMilliseconds >= 5);
                    }

                    for (int i = 0; i < maxDeferredActions && actionsProcessingQueue.TryDequeue(out Action queuedAction); i++)
                        queuedAction.Invoke();
                }
                catch(Exception ex)
                {
                    MultiplayerHitchLog.WriteAlways("ProcessActions exception: " + ex.GetType().Name + " " + ex.Message);
                    OnProcessException(ex);
                    OnException(ex);
                }
            }
        }

        /// <summary>
        /// Add an action that will be processed when calling <see cref="ProcessActions"/>
        /// </summary>
        /// <param name="action"></param>
        public void AddActionForPrecessing(Action action, string debugLabel = null)
        {
            string label = string.IsNullOrEmpty(debugLabel) ? "anonymous" : debugLabel;
            actionsProcessingQueue.Enqueue(() => MultiplayerHitchLog.Measure("action:" + label, action));
        }

        /// <summary>Pending deferred actions from <see cref="AddActionForPrecessing"/> (queue depth only).</summary>
        public int GetDeferredActionQueueCount()
        {
            return actionsProcessingQueue.Count;
        }

        /// <summary>Packets waiting for <see cref="ProcessActions"/>, depth only.</summary>
        public int GetPendingPacketCount()
        {
            return reader.GetPendingPacketCount();
        }

        /// <summary>Record why the connection is ending. First finding wins - the disconnect can be reached from more than one place at once.</summary>
        public void RecordDisconnectReason(DisconnectKind kind, string detail)
        {
            lock (LockObject)
            {
                if (DisconnectKind != DisconnectKind.Unknown || IsDisconnecting)
                    return;

                DisconnectKind = kind;
                DisconnectDetail = detail;
            }
        }

        public void Disconnect(DisconnectKind kind, string detail)
        {
            RecordDisconnectReason(kind, detail);
            Disconnect();
        }

        private static DisconnectKind KindOf(Exception e)
        {
            // A dead socket surfaces as an IOException wrapping the error code, so unwrap before choosing the kind.
            SocketException socket = e as SocketException ?? e.InnerException as SocketException;
            if (socket == null)
                return DisconnectKind.Error;

            switch (socket.SocketErrorCode)
            {
                case SocketError.TimedOut:
                    return DisconnectKind.TimedOut;
                case SocketError.ConnectionAborted:
                case SocketError.ConnectionReset:
                case SocketError.Shutdown:
                case SocketError.HostUnreachable:
                case SocketError.NetworkReset:
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                    return DisconnectKind.ConnectionLost;
                default:
                    return DisconnectKind.Error;
            }
        }

        /// <summary>
        /// Called by the reader thread when a new complete packet arrives. 
        /// </summary>
        /// <param name="packet"></param>
        protected internal virtual void PacketArrived(Packet packet)
        {
        }

        /// <summary>
        /// Closes the connection at the next <see cref="ProcessActions"/>
        /// </summary>
        public void Disconnect()
        {
            lock (LockObject)
            {
                if (!IsConnected || IsDisconnecting)
                    return;
                IsDisconnecting = true;
                OnDisconnectStarted();
            }
        }

        private void RunDisconnectTeardown()
        {
            if (disconnectTeardownComplete)
                return;

            OnDisconnect();
            reader.Stop();
            writer.Stop();
            writer.WaitWriterThread();
            try
            {
                if (Socket != null && Socket.Client != null && Socket.Connected)
                    Socket.Client.Shutdown(SocketShutdown.Send);
            }
            catch
            {
            }
            try
            {
                if (Socket != null && Socket.Connected)
                    Socket.Close();
            }
            catch
            {
            }
            IsConnected = false;
            disconnectTeardownComplete = true;
        }

        private void ForceDisconnectTeardown()
        {
            if (disconnectTeardownComplete)
                return;

            try
            {
                OnDisconnect();
                reader.Stop();
                writer.Stop();
                try
                {
                    if (Socket != null)
                        Socket.Close();
                }
                catch
                {
                }
            }
            finally
            {
                IsConnected = false;
                disconnectTeardownComplete = true;
            }
        }

        protected void RegisterPacketCommand(PacketType type, CommandBase command)
        {
            if (!commands.ContainsKey(type))
                commands[type] = new List<CommandBase> { command };
            else
                commands[type].Add(command);
        }

        public void Dispose()
        {
            Disconnect();
            DateTime end = DateTime.UtcNow.AddSeconds(3);
            do
            {
                ProcessActions(128, 500);
                if (disconnectTeardownComplete && GetPendingPacketCount() == 0 && GetDeferredActionQueueCount() == 0)
                    break;
                Thread.Sleep(25);
            } while (DateTime.UtcNow < end);

            if (!disconnectTeardownComplete)
                ForceDisconnectTeardown();

            ProcessActions(int.MaxValue, int.MaxValue);
        }

        /// <summary>Stop applying ordinary packets. Keep-alives are still answered.</summary>
        public void HoldPackets()
        {
            packetsHeld = true;
        }
    }
}
