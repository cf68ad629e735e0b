/*
 * Encodes and decodes lists of special-instruction progress runs, each with a nested list of owned
 * items, and decodes journey action lists whose commands are themselves nested payloads. The
 * format carries no field tags, so the write and read methods must keep exactly the same field
 * order and widths. Null lists and null entries are written as empty or default-constructed
 * values, so a reader never gets nulls back for them, and strings that read back as null become
 * empty. The readers return false on a count outside 0..1024 or on a command that fails to decode,
 * and any remaining bytes are not consumed.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data.Binary
{
    /// <summary>
    /// Explicit, allocation-conscious encoders for the high-frequency protocol
    /// payloads.
    /// </summary>
    internal static partial class PayloadSerializers
    {
        private static void WriteSpecialProgress(PayloadWriter w, List<SpecialInstructionProgressData> runs)
        {
            // A null list is written as count 0, which the reader turns into an empty list.
            runs = runs ?? new List<SpecialInstructionProgressData>();
            w.Int(runs.Count);
            foreach (SpecialInstructionProgressData sourceRun in runs)
            {
                // A null entry is still written, as a default object, so the number of runs in the
                // stream always matches the count written above.
                SpecialInstructionProgressData run = sourceRun ?? new SpecialInstructionProgressData();
                w.String(run.InstructionId);
                w.String(run.InstanceKey);
                w.Int(run.Branch);
                w.Int(run.Cursor);
                w.Bool(run.WhileActive);
                // State is written as a single byte, so the reader casts a single byte back to
                // SpecialRunState.
                w.Byte((byte)run.State);
                w.Double(run.TriggerPosition);
                w.Double(run.PlaceFrom);
                w.Double(run.PlaceTo);
                w.Long(run.StartedUnixMs);
                w.Long(run.LastFiredUnixMs);
                // The owned list sits between the timing fields and Overridden; the reader depends
                // on this exact position.
                List<SpecialOwnedData> owned = run.Owned ?? new List<SpecialOwnedData>();
                w.Int(owned.Count);
                foreach (SpecialOwnedData sourceItem in owned)
                {
                    SpecialOwnedData item = sourceItem ?? new SpecialOwnedData();
                    w.Byte((byte)item.Kind);
                    w.Int(item.Id);
                    w.Int(item.Block);
                }
                w.Byte((byte)run.Overridden);
                w.String(run.OverriddenBy);
                w.String(run.SupersededBy);
                w.String(run.Note);
            }
        }

        private static bool ReadSpecialProgress(PayloadReader r, out List<SpecialInstructionProgressData> runs)
        {
            runs = new List<SpecialInstructionProgressData>();
            int count = r.Int();
            // A zero count succeeds at once and leaves runs empty, before the range check is
            // reached.
            if (count == 0) return true;
            // Negative or oversized counts are rejected before anything is allocated for them,
            // with runs still empty.
            if (count < 0 || count > 1024) return false;
            for (int i = 0; i < count; i++)
            {
                // Object initializers run in source order, so these reads consume the fields in
                // the same order WriteSpecialProgress wrote them.
                var run = new SpecialInstructionProgressData
                {
                    InstructionId = r.String() ?? string.Empty,
                    InstanceKey = r.String() ?? string.Empty,
                    Branch = r.Int(),
                    Cursor = r.Int(),
                    WhileActive = r.Bool(),
                    State = (SpecialRunState)r.Byte(),
                    TriggerPosition = r.Double(),
                    PlaceFrom = r.Double(),
                    PlaceTo = r.Double(),
                    StartedUnixMs = r.Long(),
                    LastFiredUnixMs = r.Long()
                };
                int ownedCount = r.Int();
                // A bad owned count fails the whole read; runs then keeps only the runs completed
                // before this one.
                if (ownedCount < 0 || ownedCount > 1024) return false;
                for (int j = 0; j < ownedCount; j++)
                {
                    run.Owned.Add(new SpecialOwnedData
                    {
                        Kind = (SpecialControls)r.Byte(),
                        Id = r.Int(),
                        Block = r.Int()
                    });
                }
                run.Overridden = (SpecialControls)r.Byte();
                run.OverriddenBy = r.String() ?? string.Empty;
                run.SupersededBy = r.String() ?? string.Empty;
                run.Note = r.String() ?? string.Empty;
                runs.Add(run);
            }
            return true;
        }

        private static bool ReadJourneyActions(PayloadReader r, AiJourneyData journey)
        {
            int count = r.Int();
            // A zero count returns true without touching journey, so a null journey is accepted
            // here.
            if (count == 0) return true;
            // A null journey is rejected only when there are actions to store.
            if (count < 0 || count > 1024 || journey == null) return false;
            var actions = new List<AiJourneyActionData>(count);
            for (int i = 0; i < count; i++)
            {
                var action = new AiJourneyActionData
                {
                    Step = r.Int(),
                    When = (AiJourneyActionWhen)r.Byte()
                };
                // Each command is a length-prefixed nested payload decoded through
                // PayloadRegistry; a null byte array or a failed decode aborts the whole read.
                byte[] bytes = r.Bytes();
                action.Command = bytes == null ? null : PayloadRegistry.Decode<AiCommandData>(bytes);
                if (action.Command == null) return false;
                // The nested command's Journey is cleared, so a decoded action never points to a
                // journey of its own.
                action.Command.Journey = null;
                actions.Add(action);
            }
            // Actions are assigned only after every action decoded, so on failure journey.Actions
            // keeps its previous value.
            journey.Actions = actions;
            return true;
        }
    }
}
