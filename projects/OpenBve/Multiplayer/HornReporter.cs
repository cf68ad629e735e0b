using System.Runtime.CompilerServices;
using Multiplayer;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    // Tracks which horn of a train is sounding, as a type byte for the train reports: the
    // 1-based slot of the driver car's horn, or 0 while none plays.
    //
    // Two latches are kept apart:
    //   * Latched is the type sounding since the last report, so a horn that starts and stops
    //     between two reports is still reported once;
    //   * LastSent is the type that was last reported, so a transition can be detected.
    internal static class HornReporter
    {
        // Type number of each horn slot, in the order of the car's horn array.
        private static readonly byte[] TypeOfHorn = { 1, 2, 3 };

        // Per-train state. ConditionalWeakTable, so an entry dies with its train. The value is
        // boxed in a reference holder so it can be written in place.
        private static readonly ConditionalWeakTable<TrainBase, StrongBox<byte>> Latched = new ConditionalWeakTable<TrainBase, StrongBox<byte>>();
        private static readonly ConditionalWeakTable<TrainBase, StrongBox<byte>> LastSent = new ConditionalWeakTable<TrainBase, StrongBox<byte>>();

        // Called every frame for the train.
        internal static void Sample(TrainBase train)
        {
            if (train == null)
            {
                return;
            }
            byte sounding = Sounding(train);
            if (sounding == 0)
            {
                return;
            }
            // Only an active horn enters the latch. Silence must not erase a type that has not
            // been reported yet.
            Latched.GetOrCreateValue(train).Value = sounding;
        }

        // Records a horn type sounded by another path, for the next report.
        internal static void Sounded(TrainBase train, byte hornType)
        {
            // A zero type is ignored so it cannot clear a type still waiting to be reported.
            if (train == null || hornType == 0)
            {
                return;
            }
            Latched.GetOrCreateValue(train).Value = hornType;
        }

        // The latched type without any bookkeeping.
        internal static byte Peek(TrainBase train)
        {
            if (train == null)
            {
                return 0;
            }
            StrongBox<byte> latch;
            return Latched.TryGetValue(train, out latch) ? latch.Value : (byte)0;
        }

        // Marks the latched type as reported: it moves into the sent record and the latch is cleared.
        internal static void Sent(TrainBase train)
        {
            if (train == null)
            {
                return;
            }
            StrongBox<byte> latch;
            // Before anything is latched, nothing changes and the sent record stays as it was.
            if (!Latched.TryGetValue(train, out latch))
            {
                return;
            }
            // Example: horn 2 latched and reported leaves LastSent 2 and the latch 0. If it still
            // plays, the next Sample relatches 2, which matches LastSent, so no packet is due. If
            // it stopped, 0 differs from 2, so the stop is reported once.
            LastSent.GetOrCreateValue(train).Value = latch.Value;
            latch.Value = 0;
        }

        // Whether the latched type differs from the one last reported.
        internal static bool WorthAPacket(TrainBase train)
        {
            if (train == null)
            {
                return false;
            }
            StrongBox<byte> last;
            // A train with no sent record counts as 0, so silence before its first report is never
            // worth a packet.
            byte lastSent = LastSent.TryGetValue(train, out last) ? last.Value : (byte)0;
            return Peek(train) != lastSent;
        }

        // The type of the first playing horn of the driver car; none on an AI host.
        private static byte Sounding(TrainBase train)
        {
            if (Program.Sounds == null || train?.Cars == null)
            {
                return 0;
            }
            if (Program.MultiplayerAiHostMode)
            {
                return 0;
            }
            var driverCar = ((global::OpenBveApi.Trains.AbstractTrain)train).DriverCar;
            // An out-of-range driver car index reads as silence rather than throwing.
            if (driverCar < 0 || driverCar >= train.Cars.Length)
            {
                return 0;
            }
            var car = train.Cars[driverCar];
            if (car?.Horns == null)
            {
                return 0;
            }
            // Horns beyond the table's three slots are never reported.
            int slots = System.Math.Min(car.Horns.Length, TypeOfHorn.Length);
            // Lower slots take priority when several horns play at once.
            for (int i = 0; i < slots; i++)
            {
                var horn = car.Horns[i];
                if (horn != null && Program.Sounds.IsPlaying(horn.Source))
                {
                    return TypeOfHorn[i];
                }
            }
            return 0;
        }
    }
}
