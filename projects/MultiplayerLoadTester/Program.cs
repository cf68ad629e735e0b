/*
 * Spawns fake multiplayer operators that join a running session over TCP and stream track
 * positions, so the server can be load-tested without a real game client. Main parses options,
 * then opens one FakeOperator per requested count, pausing between joins. Each operator sends its
 * handshake and then runs its own background thread that sends a position packet on a fixed
 * interval. A single ManualResetEventSlim, set by Ctrl+C, cuts the join pauses and the hold wait
 * short. When the hold ends, Main stops every connected operator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using Multiplayer;
using Multiplayer.Connection;
using Multiplayer.Data;

namespace MultiplayerLoadTester
{
    /// <summary>
    /// Stress-test harness that connects a configurable number of fake multiplayer
    /// operators to a running multiplayer session, without requiring a real game client.
    ///
    /// Each fake operator speaks the game's TCP protocol: it logs in, sends Start with
    /// its train folder via OperatorData.TrainFolder, then streams TrainData position
    /// updates every --interval seconds for as long as it is kept connected.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Defaults here apply when a flag is absent; Train keeps only the last --train value,
        /// while Main reads only Trains.
        /// </summary>
        private sealed class Options
        {
            public string Ip = "127.0.0.1";
            public int Port = 54781;
            public string Train;
            public readonly List<string> Trains = new List<string>(); // populated by --train and/or --trains
            public int Count = 1;
            public double StaggerSeconds = 2.0;
            public double UpdateIntervalSeconds = 0.1;
            public double Position = 0;
            public double SpacingMeters = 30;
            public double SpeedMetersPerSecond = 0;
            /// <summary>
            /// Zero stops the operators as soon as all have joined.
            /// </summary>
            public double HoldSeconds = -1; // negative === until Ctrl+C
        }

        /// <summary>
        /// Exit codes: 2 for argument errors, 1 when no operator connected, 0 otherwise.
        /// </summary>
        private static int Main(string[] args)
        {
            Options o;
            try
            {
                o = ParseArgs(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Argument error: " + ex.Message);
                PrintUsage();
                return 2;
            }

            // ParseArgs accepts a command line with no train, so the requirement is enforced here.
            if (o.Trains.Count == 0)
            {
                Console.Error.WriteLine("Argument error: --train or --trains is required.");
                PrintUsage();
                return 2;
            }

            Console.WriteLine("MultiplayerLoadTester");
            Console.WriteLine("  server   : " + o.Ip + ":" + o.Port);
            Console.WriteLine("  train(s) : " + string.Join(", ", o.Trains));
            Console.WriteLine("  operators: " + o.Count + " (stagger " + o.StaggerSeconds.ToString("0.##", CultureInfo.InvariantCulture) + "s)");
            Console.WriteLine("  position : " + o.Position.ToString("0.##", CultureInfo.InvariantCulture) + "m, spacing " +
                              o.SpacingMeters.ToString("0.##", CultureInfo.InvariantCulture) + "m, speed " +
                              o.SpeedMetersPerSecond.ToString("0.##", CultureInfo.InvariantCulture) + "m/s");
            Console.WriteLine();

            var operators = new List<FakeOperator>();
            // Once set, every later Wait on this event returns at once, which ends both the join
            // loop and the hold.
            var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) =>
            {
                // Cancelling the default termination lets Main fall through to stopping each
                // operator instead of the process being killed.
                e.Cancel = true;
                Console.WriteLine("Stopping...");
                stop.Set();
            };

            // All operators share this origin, so an operator that joins later starts ahead of its
            // base position: at speed 5 m/s, one joining 4 s in sends about base + 20 m first.
            var startUtc = DateTime.UtcNow;

            for (int i = 0; i < o.Count && !stop.IsSet; i++)
            {
                // For example, position 100 and spacing 30 put operator 3 (i = 2) at 160 m.
                double basePosition = o.Position + i * o.SpacingMeters;
                // Train folders are assigned round-robin: with trains a;b and three operators they
                // get a, b, a.
                string train = o.Trains[i % o.Trains.Count];
                try
                {
                    // Labels are 1-based; a refused TCP connect or a throwing handshake skips this
                    // operator and the loop moves on to the next.
                    var op = new FakeOperator(i + 1, FakeOperator.CreateConnectedClient(o.Ip, o.Port), train, o.UpdateIntervalSeconds, o.SpeedMetersPerSecond, basePosition, startUtc);
                    op.Connect();
                    operators.Add(op);
                    Console.WriteLine("operator #" + (i + 1) + " connected with '" + train + "' at position " + basePosition.ToString("0.##", CultureInfo.InvariantCulture) + "m");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("operator #" + (i + 1) + " failed to connect: " + ex.Message);
                }

                // There is no pause after the last join, and a Ctrl+C during a pause ends it
                // early.
                if (i < o.Count - 1)
                {
                    stop.Wait(TimeSpan.FromSeconds(o.StaggerSeconds));
                }
            }

            if (operators.Count == 0)
            {
                Console.Error.WriteLine("No operators connected. Is the server running?");
                return 1;
            }

            Console.WriteLine();
            Console.WriteLine(operators.Count + " operator(s) active. " +
                              (o.HoldSeconds < 0 ? "Press Ctrl+C to disconnect." : "Holding for " + o.HoldSeconds + "s."));

            if (o.HoldSeconds >= 0)
            {
                stop.Wait(TimeSpan.FromSeconds(o.HoldSeconds));
            }
            else
            {
                stop.Wait();
            }

            foreach (var op in operators)
            {
                op.Stop();
            }

            // Fixed pause before exiting; position threads are background threads and end with the
            // process regardless.
            Thread.Sleep(500);
            Console.WriteLine("Done.");
            return 0;
        }

        /// <summary>
        /// Flags that take a value consume the next argument through RequireValue. Number parse
        /// errors propagate to Main and are reported as argument errors. Repeated scalar flags
        /// overwrite earlier values, while --train and --trains accumulate into Trains.
        /// </summary>
        private static Options ParseArgs(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                switch (a)
                {
                    case "--ip": o.Ip = RequireValue(args, ref i, a); break;
                    case "--port": o.Port = int.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--train": o.Train = RequireValue(args, ref i, a); o.Trains.Add(o.Train); break;
                    case "--trains":
                        // For example "a; ;b|c" yields a, b, c: empty pieces are removed by the
                        // split and whitespace-only pieces after trimming.
                        foreach (var part in RequireValue(args, ref i, a).Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string t = part.Trim();
                            if (t.Length > 0) o.Trains.Add(t);
                        }
                        break;
                    case "--count": o.Count = int.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--stagger": o.StaggerSeconds = double.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--interval": o.UpdateIntervalSeconds = double.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--position": o.Position = double.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--spacing": o.SpacingMeters = double.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--speed": o.SpeedMetersPerSecond = double.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--hold": o.HoldSeconds = double.Parse(RequireValue(args, ref i, a), CultureInfo.InvariantCulture); break;
                    case "--help":
                    case "-h":
                        PrintUsage();
                        // The process ends here, so the break is never reached.
                        Environment.Exit(0);
                        break;
                    default:
                        throw new ArgumentException("unknown argument '" + a + "'");
                }
            }
            // A count of zero or below becomes 1; other values are not range-checked.
            if (o.Count < 1) o.Count = 1;
            return o;
        }

        /// <summary>
        /// Advancing i through ref makes the caller's loop skip the value it just consumed; a flag
        /// given as the last argument throws.
        /// </summary>
        private static string RequireValue(string[] args, ref int i, string arg)
        {
            if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + arg);
            i++;
            return args[i];
        }

        private static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine("Usage: MultiplayerLoadTester --train <folderName> [options]");
            Console.WriteLine();
            Console.WriteLine("  --train <name>      Train folder name (relative to the server/clients' multiplayer Train dir). Required unless --trains given.");
            Console.WriteLine("  --trains <a;b;c>    Multiple train folder names separated by ';' or '|'; operators rotate through them.");
            Console.WriteLine("  --ip <addr>         Server address (default 127.0.0.1)");
            Console.WriteLine("  --port <n>          Server port (default 54781)");
            Console.WriteLine("  --count <n>         Number of fake operators to spawn (default 1)");
            Console.WriteLine("  --stagger <sec>     Delay between successive joins (default 2)");
            Console.WriteLine("  --interval <sec>    Position update interval (default 0.1)");
            Console.WriteLine("  --position <m>      Track position of the first operator (default 0)");
            Console.WriteLine("  --spacing <m>       Track-position gap between operators (default 30)");
            Console.WriteLine("  --speed <m/s>       Forward speed applied to each operator (default 0)");
            Console.WriteLine("  --hold <sec>        How long to keep operators connected; negative = until Ctrl+C (default)");
            Console.WriteLine();
            Console.WriteLine("Tip: set --position close to the observing player's track position so the remote");
            Console.WriteLine("     trains are actually rendered (this is what triggers the first-frame GPU work).");
        }
    }

    /// <summary>
    /// Wraps one TCP connection as a pretend operator: a handshake in Connect, a periodic position
    /// sender thread, and a teardown in Stop.
    /// </summary>
    internal sealed class FakeOperator : ConnectionBase
    {
        private readonly int _label;
        private readonly string _train;
        private readonly double _updateIntervalSeconds;
        private readonly double _speedMetersPerSecond;
        private readonly double _basePosition;
        private readonly DateTime _startUtc;
        private Thread _positionThread;
        /// <summary>
        /// Written by Stop on the main thread and read by the position thread, hence volatile.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Written by Connect before the position thread starts, and afterwards only by that
        /// thread.
        /// </summary>
        private DateTime _lastUpdateUtc;

        public FakeOperator(int label, TcpClient client, string train,
            double updateIntervalSeconds, double speedMetersPerSecond, double basePosition, DateTime startUtc)
            : base(client)
        {
            _label = label;
            _train = train;
            _updateIntervalSeconds = updateIntervalSeconds;
            _speedMetersPerSecond = speedMetersPerSecond;
            _basePosition = basePosition;
            _startUtc = startUtc;
        }

        internal static TcpClient CreateConnectedClient(string ip, int port)
        {
            // Connect before the operator is made, so a bare `FakeOperator` cannot exist
            // in a half-unconnected state, nor one whose connection never opened.
            var client = new TcpClient();
            client.Connect(ip, port);
            return client;
        }

        public void Connect()
        {
            // Every packet-received notification runs ProcessActions with int.MaxValue for both
            // arguments, the same call Connect and Stop make, whereas the position loop uses 50
            // and 100.
            OnPacketsReceived += () => ProcessActions(int.MaxValue, int.MaxValue);

            // The order matters here: welcome, a 50 ms pause, processing pending actions, then the
            // CLIENT_CONNECTED packet, then base.Run, and only then the position thread.
            SendData(PacketBuilder.Init().SetType(PacketType.CONNECTION_WELCOME).Build());
            Thread.Sleep(50);
            ProcessActions(int.MaxValue, int.MaxValue);

            // The user name carries the label, so operator 3 appears as "LoadTester#3".
            SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_CONNECTED).AddData(new OperatorData
            {
                TrainFolder = _train,
                UserName = "LoadTester#" + _label
            }).Build());

            base.Run(true);

            _running = true;
            // Seeding with the connect time keeps the first TimeElapsed small instead of measuring
            // from DateTime's default value.
            _lastUpdateUtc = DateTime.UtcNow;
            _positionThread = new Thread(PositionLoop) { IsBackground = true, Name = "FakeOperatorPos#" + _label };
            _positionThread.Start();
        }

        private void PositionLoop()
        {
            // The loop ends when Stop clears _running, when IsConnected turns false, or when a
            // send throws.
            while (_running && IsConnected)
            {
                var now = DateTime.UtcNow;
                // dt is the real time since the previous packet; with a 0.1 s interval it is about
                // 0.1 s plus the time spent sending and processing.
                double dt = (now - _lastUpdateUtc).TotalSeconds;
                _lastUpdateUtc = now;
                double travelled = (now - _startUtc).TotalSeconds;
                // Position comes from the fixed start time rather than summing dt, so sleep jitter
                // never accumulates into drift; at speed 0 it stays at the base position.
                double position = _basePosition + _speedMetersPerSecond * travelled;

                try
                {
                    var pkt = PacketBuilder.Init()
                        .SetType(PacketType.CLIENT_UPDATE_POSITION)
                        .AddData(new TrainData
                        {
                            Position = position,
                            TimeElapsed = dt,
                            IsDerailed = false,
                            DerailedCars = null
                        })
                        .Build();
                    SendData(pkt);
                }
                catch
                {
                    // Any send failure silently ends this operator's thread; the operator stays in
                    // Main's list and is still stopped later.
                    break;
                }
                ProcessActions(50, 100);

                // The interval is floored at 10 ms and truncated: 0.1 s gives 100 ms, while 0.001
                // s or a negative interval gives 10 ms.
                int sleepMs = (int)Math.Max(10, _updateIntervalSeconds * 1000.0);
                Thread.Sleep(sleepMs);
            }
        }

        public void Stop()
        {
            // Clearing the flag first makes the position loop exit at its next check.
            _running = false;
            try
            {
                // Send errors are swallowed because the connection may already be closed;
                // Disconnect and the final ProcessActions still run.
                SendData(PacketBuilder.Init().SetType(PacketType.DISCONNECT).Build());
            }
            catch { }
            Disconnect();
            ProcessActions(int.MaxValue, int.MaxValue);
        }
    }
}
