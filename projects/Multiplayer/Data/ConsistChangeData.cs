/*
 * Holds one change to a train's consist as plain public fields. Both train ids start at -1, the
 * strings start empty and the two coupler pipe pressures start at NaN, so an unset value never
 * reads as zero.
 */
namespace Multiplayer.Data
{
    // One change in a train's consist.
    public class ConsistChangeData
    {
        public ConsistChangeKind Kind;
        public int Sequence;
        public int TrainId = -1;
        public int OtherId = -1;
        public string UserName = string.Empty;
        public bool OtherAhead;
        // Why a coupling or an uncoupling is refused, phrased for the driver's screen
        public string Refusal = string.Empty;
        public TrainData Remaining;
        public TrainData Other;
        public double SpeedAtSeparation;
        public long UnixMs;
        public bool Hosted;
        // Driver-facing uncoupling authorization decision.
        public UncouplingAuthorization Authorization;
        public string AuthorizedBy = string.Empty;
        public long AuthorizedUnixMs;
        public string AuthorizationReason = string.Empty;
        public bool SeparationOpen;
        public int RemoteRequestId;
        public string RemoteBy = string.Empty;
        public bool RemoteEmergencyBoth;
        public bool RemoteNotify;
        public string OtherFolder = string.Empty;
        public int InstructionSerial;
        public int RecoupleSerial;
        public int CouplerFailureSerial;
        public bool CouplerPipeCharged;
        /// <summary>
        /// Every comparison with NaN is false, so a reader must test double.IsNaN before comparing
        /// or averaging these pressures.
        /// </summary>
        public double CouplerPipeAheadKpa = double.NaN;
        public double CouplerPipeBehindKpa = double.NaN;
    }
}
