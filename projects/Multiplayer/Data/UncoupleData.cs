/*
 * Plain data for the server's uncoupling workflow: timestamped history steps, the instruction that
 * carries one request's joint, location, routes, status and history, a session-stamped queue of
 * instructions, and a snapshot of the facts used to decide a request. The two copy methods let
 * callers take a separate instruction or step to edit without sharing its history list with the
 * stored one.
 */
using System.Collections.Generic;

namespace Multiplayer.Data
{
    /// <summary>One timestamped protocol fact retained in a staff instruction's chronology.</summary>
    public class UncoupleStepData
    {
        public UncoupleStatus Status;
        public string Detail = string.Empty;
        public long UnixMs;

        /// <summary>
        /// A memberwise copy is enough here because every field is a value type or an immutable
        /// string.
        /// </summary>
        public UncoupleStepData Copy() => (UncoupleStepData)MemberwiseClone();
    }

    /// <summary>
    /// One server-owned uncoupling workflow with its facts, route choices, status and history.
    /// </summary>
    public class UncoupleInstructionData
    {
        public int Serial;
        public long CreatedUnixMs;
        public int ConsistSequence;
        /// <summary>
        /// -1 marks an unset train, car, station, section, rail, player, host or separated-train id
        /// throughout this class, and NaN marks an unset position.
        /// </summary>
        public int TrainId = -1;
        public string By = string.Empty;
        public int FrontCar = -1;
        public int RearCar = -1;
        public UncoupleSide Separate;
        public UncoupleLocationKind LocationKind;
        public int StationIndex = -1;
        public string StationName = string.Empty;
        public int SignalSection = -1;
        public double TrackPosition = double.NaN;
        public int RailIndex = -1;
        public UncoupleExecute Execute;
        public int ReservePlayerId = -1;
        public string ReservePlayerName = string.Empty;
        public string Label = string.Empty;
        public string Detail = string.Empty;
        public string Reason = string.Empty;
        public int HostId = -1;
        public double StopPosition = double.NaN;
        public int SeparatedId = -1;
        public bool AheadValveOpen;
        public bool BehindValveOpen;
        public UncoupleControl RemainingControl;
        public AiCommandData RemainingRoute;
        public UncoupleControl SeparatedControl;
        public AiCommandData SeparatedRoute;
        public UncoupleStatus Status;
        public long StatusUnixMs;
        public List<UncoupleStepData> History = new List<UncoupleStepData>();

        public UncoupleInstructionData Copy()
        {
            // MemberwiseClone shares the route objects and the history list, so the next steps
            // replace each of them with its own copy.
            UncoupleInstructionData copy = (UncoupleInstructionData)MemberwiseClone();
            copy.RemainingRoute = RemainingRoute?.Copy();
            copy.SeparatedRoute = SeparatedRoute?.Copy();
            // A null History is treated as empty and null steps are dropped, so the copy always
            // has a non-null list of copied steps.
            copy.History = new List<UncoupleStepData>(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(History ?? new List<UncoupleStepData>(), s => s != null),
                s => s.Copy()));
            return copy;
        }
    }

    /// <summary>The staff-visible queue of uncoupling instructions.</summary>
    public class UncoupleInstructionsData
    {
        public long SessionUnixMs;
        public List<UncoupleInstructionData> Instructions = new List<UncoupleInstructionData>();
    }

    /// <summary>
    /// A complete snapshot of the server facts that decide an uncouple request.
    /// </summary>
    public sealed class UncoupleRequestFacts
    {
        public UncoupleInstructionData Request;
        /// <summary>
        /// Defaults to a generic name, and Hosted and ReservePlayerConnected start true, until the
        /// caller fills in the real facts.
        /// </summary>
        public string Name = "the train";
        public bool Held;
        public bool PlayerTrain;
        public bool Detached;
        public bool Hosted = true;
        public bool ReservePlayerConnected = true;
        public bool StandsSecured;
        public bool IsTfo;
        public bool HasAiPath;
        public TrainData Report;
        public int[] Heads;
        public string InsideCar;
        public string FrontLabel = string.Empty;
        public string RearLabel = string.Empty;
        public UncoupleInstructionData Active;
        public bool ForceControl;
        public bool SeparationOpen;
    }
}
