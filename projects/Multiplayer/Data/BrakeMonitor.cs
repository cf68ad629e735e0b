using System;
using System.Collections.Generic;

namespace Multiplayer.Data {
    /// <summary>
    /// One coach's row on the Brake Monitor: main reservoir at either end, brake cylinder on either
    /// truck, brake pipe and straight air, in whole psi, and whether it has a compressor.
    /// </summary>
    public sealed class BrakeMonitorCar {
        public string Label;
        public bool IsA;
        public int MrLeftPsi;
        public int MrRightPsi;
        public int Truck1BcPsi;
        public int Truck2BcPsi;
        public int BrakePipePsi;
        public int StraightAirPsi;
        public bool HasCompressor;
        public bool CompressorRunning;

        public string Type { get { return IsA ? "A Car" : "B Car"; } }
    }

    /// <summary>
    /// What the Brake Monitor shows the driver, per coach and for the train, built from the pieces'
    /// brake readings laid out by the consist layout.
    /// </summary>
    public sealed class BrakeMonitor {
        /// <summary>
        /// One psi is this many pascals, so 551 581 Pa reads as 80 psi.
        /// </summary>
        public const double PascalsPerPsi = 6894.757293168;

        /// <summary>Whether every coach reports a straight air reading.</summary>
        public bool HasStraightAir;
        /// <summary>Whether the end valves at the front and rear of the train are open.</summary>
        public bool FrontCockOpen;
        public bool RearCockOpen;

        public readonly List<BrakeMonitorCar> Cars = new List<BrakeMonitorCar>();

        public static int Psi(double pascals) {
            // NaN and infinite readings show as 0 and negative ones are clamped to 0; the rest
            // round to the nearest psi, so 344 738 Pa gives 50.
            return double.IsNaN(pascals) || double.IsInfinity(pascals) ? 0 : (int)Math.Round(Math.Max(0.0, pascals) / PascalsPerPsi);
        }

        /// <returns>A monitor with no rows while the layout or the readings are not known.</returns>
        public static BrakeMonitor Of(ConsistCutLayout layout, BrakePiece[] pieces, EndValveData front, EndValveData rear) {
            BrakeMonitor monitor = new BrakeMonitor { FrontCockOpen = front != null && front.IsOpen, RearCockOpen = rear != null && rear.IsOpen };
            if (layout == null || pieces == null) return monitor;
            // An empty readings array starts this false, so straight air is never shown without
            // readings.
            bool all = pieces.Length > 0;
            foreach (ConsistCutCar car in layout.Cars) {
                // A coach whose range runs outside the readings gets no row, so there can be fewer
                // rows than coaches.
                if (car.FirstIndex < 0 || car.LastIndex >= pieces.Length) continue;
                BrakePiece head = pieces[car.FirstIndex];
                BrakePiece tail = pieces[car.LastIndex];
                // Left and right come from the coach's first and last piece; brake pipe and
                // straight air are read from its first piece only.
                BrakeMonitorCar row = new BrakeMonitorCar { Label = car.Label, MrLeftPsi = Psi(head.MainReservoir), MrRightPsi = Psi(tail.MainReservoir), Truck1BcPsi = Psi(head.BrakeCylinder), Truck2BcPsi = Psi(tail.BrakeCylinder), BrakePipePsi = Psi(head.BrakePipe), StraightAirPsi = Psi(head.StraightAir) };
                // A coach with a cab on any of its pieces is an A car.
                for (int i = car.FirstIndex; i <= car.LastIndex; i++) {
                    row.IsA |= pieces[i].Cab;
                    row.HasCompressor |= pieces[i].Compressor;
                    // A piece only counts as running if it has a compressor.
                    row.CompressorRunning |= pieces[i].Compressor && pieces[i].CompressorRunning;
                    // Only pieces inside a listed coach's range are checked here.
                    all &= !double.IsNaN(pieces[i].StraightAir);
                }
                monitor.Cars.Add(row);
            }
            // Straight air is shown only while every piece reports it.
            monitor.HasStraightAir = all && monitor.Cars.Count > 0;
            return monitor;
        }
    }
}
