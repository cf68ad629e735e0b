/*
 * Rules for a departure signal. A signal 0 to 200 m past the stop counts as the starter. It
 * authorises only when no enforced danger or held block applies and it shows neither Red nor Off.
 * A platform train waits while the signal is still ahead and nothing authorises passing it.
 */
namespace Multiplayer.Data
{
    public static class AiDepartureSignal
    {
        public const double WithinMetres = 200.0;

        public static bool IsStarter(double metresPastStop)
        {
            return metresPastStop >= 0 && metresPastStop <= WithinMetres;
        }

        public static bool Authorises(AiSignalIndication indication, bool enforcedDanger, bool failureHoldsBlock)
        {
            if (enforcedDanger || failureHoldsBlock)
                return false;
            return indication != AiSignalIndication.Red && indication != AiSignalIndication.Off;
        }

        public static bool Holds(bool atPlatform, double metresToSignal, bool authorisedPast, bool authorises)
        {
            return atPlatform && metresToSignal > 0 && !authorisedPast && !authorises;
        }
    }
}
