using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Multiplayer.Data;
using Multiplayer.Data.Binary;
using Multiplayer.Diagnostics;

namespace Multiplayer.Connection
{
    class ConnectionReader
    {
        private const byte MagicFirst = 0xAB;
        private const byte MagicSecond = 0x4D;
        private const int HeaderLength = 8;
        private const int MaximumBodyLength = 8 * 1024 * 1024;
        private const byte ProtocolVersion = 1;

        private ConnectionBase connection;
        private TcpClient socket;
        private NetworkStream stream;
        private static int DefaultTCPTimeout = 30000;
        private bool readWorkerFinished = false;
        private Thread readThread;

        private byte[] receiveBuffer;

        /// <summary>
        /// Bytes that have been read from the socket but not yet decided on. TCP has no message boundaries, so one read rarely holds one packet and often
        /// holds the tail of one and the head of the next - this holds the undecided remainder until there is a whole packet to take out.
        /// </summary>
        private byte[] accumulator = new byte[ConnectionBase.DataBufferSize * 2];
        private int accumulated;

        private ConcurrentQueue<Packet> packetsProcessingQueue;

        private static int CheckTCPTimeout = 120000; //2 mins

        public ConnectionReader(ConnectionBase connection)
        {
            this.connection = connection;
            this.socket = connection.Socket;
            this.stream = connection.Socket.GetStream();
        }

        ~ConnectionReader()
        {
            Stop();
        }

        public void Initialize()
        {
            stream.ReadTimeout = DefaultTCPTimeout;
            socket.ReceiveBufferSize = ConnectionBase.DataBufferSize;
            receiveBuffer = new byte[ConnectionBase.DataBufferSize];

            packetsProcessingQueue = new ConcurrentQueue<Packet>();
        }

        public void Stop()
        {
            readWorkerFinished = true;
        }

        public void Run(bool async = true)
        {
            Action work = () =>
            {
                try
                {
                    while (connection.IsConnected)
                    {
                        ReadPackets();
                        connection.OnPacketsReceived();
                    }
                }
                catch (Exception e)
                {
                    connection.OnReadException(e);
                    connection.OnException(e);
                }
                connection.Disconnect();
            };
            if (async)
            {
                readThread = new Thread(new ThreadStart(work));
                readThread.IsBackground = true;
                readThread.Start();
            }
            else
            {
                work();
            }
        }

        /// <summary>
        /// Read one chunk off the socket and decode every whole packet that now sits in the accumulator.
        /// </summary>
        private void ReadPackets()
        {
            if (readWorkerFinished)
                return;

            try
            {
                int size = stream.Read(receiveBuffer, 0, ConnectionBase.DataBufferSize);
                if (size == 0)
                {
                    //Zero bytes means the other end sent a FIN and has closed the connection.
                    connection.Disconnect(DisconnectKind.ConnectionClosed, null);
                    return;
                }

                byte[] bytes = new byte[size];
                Array.Copy(receiveBuffer, bytes, size);

                Append(bytes, size);
                DrainFrames();
            }
            catch (IOException e)
            {
                SocketError socketError = SocketError.Success;
                if (e.InnerException is SocketException)
                    socketError = ((SocketException) e.InnerException).SocketErrorCode;

                if ((socketError == SocketError.TimedOut || socketError == SocketError.WouldBlock) && stream.ReadTimeout != CheckTCPTimeout)
                {
                    //We went DefaultTCPTimeout without receiving any data.  Increase timeout to CheckTCPTimeout and send connection check
                    stream.ReadTimeout = CheckTCPTimeout;
                    connection.SendConnectionCheckKeepingClock();
                }
                else if (socketError == SocketError.ConnectionReset || socketError == SocketError.ConnectionAborted
                         || socketError == SocketError.Interrupted || socketError == SocketError.OperationAborted)
                {
                    //The far end is gone for good.
                    connection.Disconnect(DisconnectKind.ConnectionLost, socketError.ToString());
                }
                else
                {
                    connection.OnReadException(e);
                    connection.OnException(e);
                }
            }
            catch (Exception e)
            {
                connection.OnReadException(e);
                connection.OnException(e);
            }
        }

        /// <summary>
        /// Add freshly read bytes to the undecided remainder, growing it if the frames it is waiting on are larger than anything seen so far.
        /// </summary>
        private void Append(byte[] bytes, int count)
        {
            if (accumulated + count > accumulator.Length)
            {
                int grown = accumulator.Length;
                while (grown < accumulated + count)
                    grown *= 2;
                Array.Resize(ref accumulator, grown);
            }

            Array.Copy(bytes, 0, accumulator, accumulated, count);
            accumulated += count;
        }

        /// <summary>
        /// Decode every complete frame the accumulator holds, and leave anything incomplete in it for the next read.
        /// </summary>
        /// <remarks>
        /// Scanning for the magic bytes is what keeps a single protocol error from being fatal: a frame that doesn't start with them is skipped and the
        /// stream resynchronises at the next frame that does.
        /// </remarks>
        private void DrainFrames()
        {
            int consumed = 0;

            while (accumulated - consumed >= HeaderLength)
            {
                if (accumulator[consumed] != MagicFirst || accumulator[consumed + 1] != MagicSecond)
                {
                    int found = FindMagic(consumed + 1);
                    if (found < 0)
                    {
                        //Keep the final byte: it may be the first magic byte, with the second one still to come.
                        int keep = accumulated > 0 && accumulator[accumulated - 1] == MagicFirst
                            ? accumulated - 1
                            : accumulated;
                        MultiplayerHitchLog.WriteAlways("desynchronised stream: discarded " + (keep - consumed) + " bytes, no frame start found");
                        consumed = keep;
                        break;
                    }

                    MultiplayerHitchLog.WriteAlways("desynchronised stream: skipped " + (found - consumed) + " bytes to resynchronise");
                    consumed = found;
                    continue;
                }

                int bodyLength = accumulator[consumed + 4]
                                 | accumulator[consumed + 5] << 8
                                 | accumulator[consumed + 6] << 16
                                 | accumulator[consumed + 7] << 24;

                if (bodyLength < 0 || bodyLength > MaximumBodyLength)
                {
                    //A length nobody sent.  Step past this one byte and let the hunt above find the next real frame start.
                    MultiplayerHitchLog.WriteAlways("rejected frame with implausible body length " + bodyLength);
                    consumed++;
                    continue;
                }

                int frameLength = HeaderLength + bodyLength;
                if (accumulated - consumed < frameLength)
                    break; //A whole frame has not arrived yet

                byte version = accumulator[consumed + 2];
                if (version != ProtocolVersion)
                {
                    MultiplayerHitchLog.WriteAlways("dropped frame from protocol version " + version + " (this build speaks " + ProtocolVersion + ")");
                    consumed += frameLength;
                    continue;
                }

                Packet packet;
                try
                {
                    packet = PacketCodec.DecodeBody((PacketType) accumulator[consumed + 3], accumulator, consumed + HeaderLength, bodyLength);
                }
                catch (Exception e)
                {
                    //The frame bounds were sound, so the next frame is right behind this one - dropping it loses nothing else.
                    MultiplayerHitchLog.WriteAlways("skipped malformed packet (" + e.GetType().Name + ")");
                    consumed += frameLength;
                    continue;
                }
                consumed += frameLength;

                if (packet == null)
                    continue;

                //Reading a whole packet is proof the other end is there, so back to the default deadline.
                stream.ReadTimeout = DefaultTCPTimeout;

                if (packet.Type == PacketType.ConnectionCheck)
                    connection.SendData(PacketBuilder.Init().SetType(PacketType.ConnectionCheckResponse).Build());
                else if (packet.Type == PacketType.ConnectionCheckResponse)
                    connection.NoteConnectionCheckResponse();
                else
                {
                    connection.PacketArrived(packet);
                    packetsProcessingQueue.Enqueue(packet);
                }
            }

            Compact(consumed);
        }

        /// <summary>Find the next possible frame start, or -1 if there isn't one.</summary>
        private int FindMagic(int from)
        {
            for (int i = from; i + 1 < accumulated; i++)
            {
                if (accumulator[i] == MagicFirst && accumulator[i + 1] == MagicSecond)
                    return i;
            }

            return -1;
        }

        /// <summary>Drop the bytes that have been consumed, keeping whatever is left for the next read to build on.</summary>
        private void Compact(int consumed)
        {
            if (consumed <= 0)
                return;

            int left = accumulated - consumed;
            if (left > 0)
                Array.Copy(accumulator, consumed, accumulator, 0, left);
            accumulated = left;
        }

        /// <summary>
        /// Get the oldest packet that has arrived, if any has
        /// </summary>
        /// <param name="packet"></param>
        /// <returns>False if there are no packets that have arrived</returns>
        public bool TryDequeuePacket(out Packet packet)
        {
            return packetsProcessingQueue.TryDequeue(out packet);
        }

        public List<Packet> GetPackets()
        {
            List<Packet> packets = new List<Packet>();
            while (packetsProcessingQueue.TryDequeue(out Packet packet))
                packets.Add(packet);
            return packets;
        }

        /// <summary>Packets waiting to be applied, depth only - no payload logging.</summary>
        public int GetPendingPacketCount()
        {
            return packetsProcessingQueue.Count;
        }
    }
}
