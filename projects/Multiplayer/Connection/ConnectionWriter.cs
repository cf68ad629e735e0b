/*
 * Sends a connection's packets from one background thread. Write checks the socket is connected
 * and then queues a closure that encodes the packet and writes it to the stream.
 * ExecuteOnWorkerThread releases the semaphore once for each queued item and starts the thread on
 * first use. The thread drains the queue, then waits on the semaphore for more. Stop sets the
 * finished flag and wakes the thread, which empties the queue before it exits, and
 * WaitWriterThread joins it for up to five seconds. Initialize must run before Write or Stop,
 * because it creates the queue and the semaphore.
 */
using System;
using Multiplayer.Data;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;

namespace Multiplayer.Connection
{
    class ConnectionWriter
    {
        private ConnectionBase connection;
        private TcpClient socket;
        private NetworkStream stream;
        private bool writerWorkerFinished = false;
        private Thread writeThread;

        private object LockObject = new object();
        private ConcurrentQueue<Action> actionsWriteQueue;
        private SemaphoreSlim actionsWriteSemaphore;

        /// <summary>
        /// -1 is an infinite timeout, so a write blocks until the socket accepts the bytes or
        /// fails.
        /// </summary>
        private static int DefaultTCPTimeout = -1;
        private static int ThreadJoinTimeout = 5000;

        public ConnectionWriter(ConnectionBase connection)
        {
            this.connection = connection;
            this.socket = connection.Socket;
            this.stream = connection.Socket.GetStream();
        }

        ~ConnectionWriter()
        {
            Stop();
        }

        public void Initialize()
        {
            stream.WriteTimeout = DefaultTCPTimeout;
            socket.SendBufferSize = ConnectionBase.DataBufferSize;
            actionsWriteQueue = new ConcurrentQueue<Action>();
            actionsWriteSemaphore = new SemaphoreSlim(0);
        }

        public void Stop()
        {
            writerWorkerFinished = true;
            // The release wakes a thread blocked in Wait so it sees the flag and leaves the loop.
            actionsWriteSemaphore.Release();
        }

        private void ExecuteOnWorkerThread(Action action)
        {
            if (writerWorkerFinished)
                return;

            actionsWriteQueue.Enqueue(action);
            actionsWriteSemaphore.Release();

            // The only caller is Write, which holds LockObject, so at most one writer thread is
            // started.
            if (writeThread == null)
            {
                writeThread = new Thread(new ThreadStart(() =>
                {
                    while (!writerWorkerFinished || actionsWriteQueue.Count > 0)
                    {
                        while (actionsWriteQueue.TryDequeue(out Action tmpAction))
                        {
                            tmpAction();
                        }
                        // Releases can outnumber queued items, and an extra release only costs one
                        // empty pass.
                        if (!writerWorkerFinished) actionsWriteSemaphore.Wait();
                    }
                }));
                writeThread.IsBackground = true;
                writeThread.Start();
            }
        }

        public void WaitWriterThread()
        {
            if (writeThread != null)
                writeThread.Join(ThreadJoinTimeout);
        }

        /// <summary>Override this to do custom encoding such as encrypting etc</summary>
        public virtual void Write(Packet packet)
        {
            lock (LockObject)
            {
                if (!socket.Connected)
                    return;
                ExecuteOnWorkerThread(() =>
                {
                    try
                    {
                        byte[] bytes = packet.Encode();

                        if (socket.Connected)
                            stream.Write(bytes, 0, bytes.Length);

                    }
                    catch (Exception e)
                    {
                        // The packet text rides along on the exception, and ConnectionBase turns a
                        // write exception into a disconnect.
                        e.HelpLink += packet.ToString();
                        connection.OnWriteException(e);
                        connection.OnException(e);
                    }
                });
            }
        }
    }
}
