/*
 * Queues each log message and writes it on one background thread, so callers never wait on file or
 * log4net I/O. Every call enqueues an action that appends to the program's log file and passes the
 * message to the log4net "Server" logger, then releases the semaphore. The worker drains the queue
 * in order and waits on the semaphore while it is empty.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Server
{
    // Thread safe class responsible for logging
    internal class Logger
    {
        private readonly ILog Log = LogManager.GetLogger("Server");

        private Thread loggerThread;
        private ConcurrentQueue<Action> actionsWriteQueue;
        private SemaphoreSlim actionsWriteSemaphore;
        private bool workerFinished;

        public Logger()
        {
            actionsWriteQueue = new ConcurrentQueue<Action>();
            actionsWriteSemaphore = new SemaphoreSlim(0);
        }

        ~Logger()
        {
            // The flag is set before the release, so the woken worker drains what is left and, no
            // longer waiting, leaves its loop.
            workerFinished = true;
            actionsWriteSemaphore.Release();
        }

        public void Info(string message)
        {
            LogOnWorkerThread(() =>
            {
                Program.FileSystem.AppendToLogFile(message, true);
                Log.Info(message);
            });
        }

        public void Debug(string message)
        {
            LogOnWorkerThread(() =>
            {
                Program.FileSystem.AppendToLogFile(message, true);
                // Debug output reaches log4net through Info, so it is logged at Info level.
                Log.Info(message);
            });
        }
        public void Error(string message)
        {
            LogOnWorkerThread(() =>
            {
                Program.FileSystem.AppendToLogFile(message, true);
                Log.Error(message);
            });
        }

        private void LogOnWorkerThread(Action action)
        {
            // The action is enqueued before the release, so a woken worker finds it in the queue.
            actionsWriteQueue.Enqueue(action);
            actionsWriteSemaphore.Release();

            if (loggerThread == null)
            {
                loggerThread = new Thread(() =>
                {
                    while (!workerFinished || actionsWriteQueue.Count > 0)
                    {
                        while (actionsWriteQueue.TryDequeue(out Action a))
                        {
                            a();
                        }

                        if (!workerFinished)
                        {
                            actionsWriteSemaphore.Wait();
                        }
                    }

                });
                loggerThread.IsBackground = true;
                loggerThread.Start();
            }
        }
    }
}
