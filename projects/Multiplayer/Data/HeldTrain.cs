using System.Collections.Generic;

namespace Multiplayer.Data
{
    /// <summary>Server-side state of a train whose fate needs a decision.</summary>
    public sealed class HeldTrain
    {
        public ClientData ClientData;
        public OperatorData OperatorData;
        public TrainData TrainData;
        public HeldTrainState State;
        /// <summary>Unix millisecond time after which the train is disposed of.</summary>
        public long DeadlineMs;
        /// <summary>
        /// NobodyCanLoad, Spawned, AccountId, PinnedHostId and the securing deadline and host never
        /// go on the wire: ToWire leaves them out.
        /// </summary>
        public bool NobodyCanLoad;
        public bool Securing;
        public long SecuringDeadlineMs;
        public bool Spawned;
        public int Revision;
        public int AccountId;
        public int HostId = -1;
        public string DecidedBy = string.Empty;
        public int SecuringHostId = -1;
        /// <summary>
        /// The name this train is shown by, such as "AI: " plus what the
        /// operator chose, or a generated "AI: Player N".
        /// </summary>
        public string DisplayName = string.Empty;
        public string RunId = string.Empty;
        public string CallSign = string.Empty;

        /// <summary>True when this train is a detached consist.</summary>
        public bool Detached;
        /// <summary>
        /// The operator this train was split from; -1 when it was not split.
        /// Only sent while detached.
        /// </summary>
        public int ParentId = -1;
        /// <summary>The name of that operator, captured at the split.</summary>
        public string ParentName = string.Empty;
        public int PinnedHostId = -1;

        /// <summary>
        /// The original-car index of each composition slot of a detached
        /// consist; only sent while detached.
        /// </summary>
        public int[] CarMap;
        public DetachedConsistStatus DetachedStatus;
        public int ConsistSequence;
        public TakeoverMode TakeoverMode;
        public long TakeoverUnixMs;
        public string TakeoverBy = string.Empty;
        public string TakeoverReason = string.Empty;

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares CarMap and the ClientData, OperatorData and
        /// TrainData objects with this one.
        /// </summary>
        internal HeldTrain Copy()
            => (HeldTrain)this.MemberwiseClone();

        /// <summary>
        /// Every detached-only field is reset to its default unless Detached is set, so a whole
        /// train never sends stale parent or takeover data. Null strings go out as empty.
        /// </summary>
        public HeldTrainData ToWire() => new HeldTrainData
        {
            ClientId = ClientData?.ID ?? -1,
            State = State,
            HostId = HostId,
            DeadlineUnixMs = DeadlineMs,
            UserName = OperatorData?.UserName ?? string.Empty,
            DecidedBy = DecidedBy ?? string.Empty,
            Securing = Securing,
            Revision = Revision,
            DisplayName = DisplayName ?? string.Empty,
            RunId = RunId ?? string.Empty,
            CallSign = CallSign ?? string.Empty,
            Detached = Detached,
            ParentId = Detached ? ParentId : -1,
            ParentName = Detached ? ParentName ?? string.Empty : string.Empty,
            CarMap = Detached ? CarMap : null,
            Reversed = Detached && ConsistCars.AllReversed(CarMap),
            DetachedStatus = Detached ? DetachedStatus : DetachedConsistStatus.None,
            ConsistSequence = Detached ? ConsistSequence : 0,
            TakeoverMode = Detached ? TakeoverMode : TakeoverMode.None,
            TakeoverBy = Detached ? TakeoverBy ?? string.Empty : string.Empty,
            TakeoverUnixMs = Detached ? TakeoverUnixMs : 0,
            TakeoverReason = Detached ? TakeoverReason ?? string.Empty : string.Empty,
            TakeoverSerial = Detached ? TakeoverSerial : 0,
            ScopeFolders = Detached ? TrainData?.ScopeFolders : null
        };

        /// <summary>
        /// Sent only while detached, 0 otherwise, like the other takeover fields.
        /// </summary>
        public int TakeoverSerial;
    }

    /// <summary>Wire form of <see cref="HeldTrain"/>.</summary>
    public class HeldTrainData
    {
        public int ClientId;
        public HeldTrainState State;
        public int HostId = -1;
        public long DeadlineUnixMs;
        public string UserName;
        public string DecidedBy;
        public bool Securing;
        public int Revision;
        public string DisplayName;
        public string RunId;
        public string CallSign;
        public bool Detached;
        public int ParentId = -1;
        public string ParentName;
        public int[] CarMap;
        public bool Reversed;
        public DetachedConsistStatus DetachedStatus;
        public int ConsistSequence;
        public TakeoverMode TakeoverMode;
        public string TakeoverBy;
        public long TakeoverUnixMs;
        public string TakeoverReason;
        public int TakeoverSerial;
        /// <summary>The scope folders of a detached train; null otherwise.</summary>
        public List<ConsistScopeFolder> ScopeFolders;
    }

    public class UnloadableTrainsData
    {
        public List<SpawnUnloadableTrain> Trains = new List<SpawnUnloadableTrain>();
    }
    /// <summary>A client's answer to a train decision.</summary>
    public class TrainDecisionData
    {
        public int ClientId;
        public bool Keep;
        public string DispatcherName;
    }
}
