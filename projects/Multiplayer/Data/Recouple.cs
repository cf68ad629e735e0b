/*
 * Holds the data for recouple requests: a RecoupleData record per request with its condition
 * checks, a measurements block and a step history, a RecoupleBookData grouping records under a
 * session time, and the fact and sample objects a host reports while checking a request. Each Copy
 * method starts from MemberwiseClone; RecoupleData.Copy then replaces every nested object and list
 * with copies, so a caller can change the result without touching the nested items of the source.
 * Ids default to -1 and most measured values to NaN, so an unset value stays distinct from a real
 * zero.
 */
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data
{
    /// <summary>
    /// One named check on a request, with its current state and a free-text detail;
    /// RecoupleData.ConditionState reads these by kind.
    /// </summary>
    public class RecoupleConditionData
    {
        public RecoupleConditionKind Kind;
        public RecoupleConditionState State;
        public string Detail = string.Empty;
        /// <summary>
        /// Field-by-field copy via MemberwiseClone; RecoupleData.Copy uses it for each condition in
        /// its list.
        /// </summary>
        public RecoupleConditionData Copy()
        {
            return (RecoupleConditionData)MemberwiseClone();
        }
    }

    /// <summary>
    /// One entry of a request's history: the status it reached, the Unix time in milliseconds, and
    /// a detail.
    /// </summary>
    public class RecoupleStepData
    {
        public RecoupleStatus Status;
        public long UnixMs;
        public string Detail = string.Empty;
        public RecoupleStepData Copy()
        {
            return (RecoupleStepData)MemberwiseClone();
        }
    }

    /// <summary>
    /// Readings taken during a recouple. The double fields start as NaN so a reading never taken is
    /// not mistaken for 0; the counts, the notch and the ends start at their type defaults.
    /// </summary>
    public class RecoupleMeasurementsData
    {
        public double SafetyStopSpeedKph = double.NaN;
        public double SafetyStopGapMetres = double.NaN;
        public double HandOffOffsetMetres = double.NaN;
        public double ContactSpeedKph = double.NaN;
        public double ContactGapMetres = double.NaN;
        public double PipeRequesterBeforeKpa = double.NaN;
        public double PipeTargetBeforeKpa = double.NaN;
        public double PipeRequesterAfterKpa = double.NaN;
        public double PipeTargetAfterKpa = double.NaN;
        public double PipeSpreadKpa = double.NaN;
        public double CylinderLowestRatio = double.NaN;
        public ConsistEnd RequesterEnd;
        public ConsistEnd TargetEnd;
        public double TugSeconds = double.NaN;
        public double TugMovementMetres = double.NaN;
        public double TugGapBeforeMetres = double.NaN;
        public double TugGapMaxMetres = double.NaN;
        public double TugGapMinMetres = double.NaN;
        public double TugGapAfterMetres = double.NaN;
        public int TugNotch;
        public double CouplerMinMetres = double.NaN;
        public double CouplerMaxMetres = double.NaN;
        public int RequesterCars;
        public int TargetCars;
        public int CombinedCars;
        public double ApproachSpeedKph = double.NaN;
        public double CouplingMaxSpeedKph = double.NaN;
        /// <summary>
        /// Shallow copy; RecoupleData.Copy calls it on a fresh block when Measurements is null.
        /// </summary>
        public RecoupleMeasurementsData Copy()
        {
            return (RecoupleMeasurementsData)MemberwiseClone();
        }
    }

    /// <summary>
    /// The full record of one recouple request: serial, Unix-millisecond times, the two train ids,
    /// and the bypass, adapter-approval and post-cab fields sit beside the nested conditions,
    /// measurements and history, which Copy duplicates separately.
    /// </summary>
    public class RecoupleData
    {
        public int Serial;
        public RecoupleStatus Status;
        public long CreatedUnixMs;
        public int RequesterId = -1;
        public int TargetId = -1;
        public RecoupleTargetKind TargetKind;
        public long StatusUnixMs;
        public int Attempts;
        public double RequesterSpeedKph;
        public RecoupleSignalPermission SignalPermission;
        public RecouplePostControl PostControl;
        public AiCommandData PostRoute;
        public long RequestedUnixMs;
        public long AuthorizedUnixMs;
        public string By = string.Empty;
        /// <summary>
        /// Speeds in miles per hour, kept at these defaults unless the request sets others.
        /// </summary>
        public double ApproachMph = 5.0;
        public double CouplingMph = 3.0;
        public string RequesterName = string.Empty;
        public string TargetName = string.Empty;
        public string Model = string.Empty;
        public string AuthorizedBy = string.Empty;
        public long BypassUnixMs;
        public string BypassBy = string.Empty;
        public int BypassSection = -1;
        public double BypassSignalPosition = double.NaN;
        public bool BypassNeeded;
        public bool BypassUsed;
        public long BypassRestoredUnixMs;
        public string Detail = string.Empty;
        public string Reason = string.Empty;
        public int HostId = -1;
        public int CouplingHostId = -1;
        public double DistanceMetres = double.NaN;
        public double RequesterEndPosition = double.NaN;
        public double TargetEndPosition = double.NaN;
        public int RailIndex = -1;
        public List<RecoupleConditionData> Conditions = new List<RecoupleConditionData>();
        public RecoupleMeasurementsData Measurements = new RecoupleMeasurementsData();
        public List<RecoupleStepData> History = new List<RecoupleStepData>();
        public CouplingVerdictData Coupling;
        public CouplerEndStatusData RequesterEndStatus;
        public CouplerEndStatusData TargetEndStatus;
        public RecoupleAdapterApproval AdapterApproval;
        public string AdapterApprovedBy = string.Empty;
        public long AdapterApprovedUnixMs;
        public int PostCabTrainId = -1;
        public int PostCabCarKey = -1;
        public int PostCabFittedKey = -1;
        public string PostCabWords = string.Empty;
        public RecouplePostCab PostCab;
        /// <summary>
        /// MemberwiseClone copies every field first, so nested references would still point at this
        /// object's items; each nested object is then replaced with its own Copy, or left null when
        /// it is null.
        /// </summary>
        public RecoupleData Copy()
        {
            RecoupleData r = (RecoupleData)MemberwiseClone();
            r.Coupling = Coupling == null ? null : Coupling.Copy();
            r.RequesterEndStatus = RequesterEndStatus == null ? null : RequesterEndStatus.Copy();
            r.TargetEndStatus = TargetEndStatus == null ? null : TargetEndStatus.Copy();
            r.PostRoute = PostRoute == null ? null : PostRoute.Copy();
            // A null list becomes an empty one and null entries are dropped, so the copy's
            // Conditions and History are never null and hold no null items; a list of [c1, null,
            // c2] copies as two items.
            r.Conditions = (Conditions ?? new List<RecoupleConditionData>())
                .Where((RecoupleConditionData c) => c != null).Select((RecoupleConditionData c) => c.Copy()).ToList();
            r.Measurements = (Measurements ?? new RecoupleMeasurementsData()).Copy();
            r.History = (History ?? new List<RecoupleStepData>())
                .Where((RecoupleStepData s) => s != null).Select((RecoupleStepData s) => s.Copy()).ToList();
            return r;
        }
        /// <summary>
        /// Returns the state of the first non-null condition of that kind; with no Conditions list
        /// or no match it returns the default value of RecoupleConditionState, which a caller
        /// cannot tell apart from a condition actually set to that value.
        /// </summary>
        public RecoupleConditionState ConditionState(RecoupleConditionKind kind)
        {
            RecoupleConditionData c = Conditions == null ? null
                : Conditions.FirstOrDefault((RecoupleConditionData d) => d != null && d.Kind == kind);
            return c == null ? default(RecoupleConditionState) : c.State;
        }
    }

    /// <summary>
    /// A session's recouple records together with the session's Unix time in milliseconds.
    /// </summary>
    public class RecoupleBookData
    {
        public long SessionUnixMs;
        public List<RecoupleData> Recouples = new List<RecoupleData>();
    }

    /// <summary>What the host reports about one Recouple Train request, plus what the requester and
    /// target are actually driving.</summary>
    public sealed class RecoupleRequestFacts
    {
        public RecoupleData Request;
        public string RequesterName = "the requester";
        public string TargetName = "the target";
        public bool RequesterHeld;
        public bool RequesterDriven;
        public bool TargetFound;
        public RecoupleTargetKind TargetKind;
        public bool RequesterHosted = true;
        public bool TargetHosted = true;
        public TrainData RequesterReport;
        public TrainData TargetReport;
        public string Busy;
        public string RequesterFolder = string.Empty;
        public string TargetFolder = string.Empty;
        public bool ForceControl;
        public bool SeparationOpen;
        public bool RequesterIsTfo;
        public bool RequesterDetached;
        public CouplingVerdictData Coupling;
    }

    /// <summary>One read of the two trains' ends, as the host reports it when checking brakes.</summary>
    public sealed class RecoupleBrakeSample
    {
        public double[] PipePa;
        public double[] CylinderPa;
        public double[] CylinderServiceMaximumPa;
        public bool ValvesOpen;
        public bool CouplerConnected;
        public double Seconds;
        public int JointIndex = -1;
    }

    /// <summary>One wave of the tug report.</summary>
    public sealed class RecoupleTugSample
    {
        public int ExpectedCars;
        public int Cars;
        public double MovementMetres;
        public double GapMinMetres = double.NaN;
        public double GapMaxMetres = double.NaN;
        public double CouplerMinMetres = double.NaN;
        public double CouplerMaxMetres = double.NaN;
        public bool CouplerConnected;
        public int PowerReached;
        public double Seconds;
    }
}
