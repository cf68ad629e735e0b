/*
 * A train past a point latches only when latching is allowed. An explicit request always latches.
 * A completed stop prevents latching otherwise. On the first look the train latches unless kept;
 * afterwards it latches only on the change into being past.
 */
namespace Multiplayer.Data
{
    public static class AiOvershootLatch
    {
        public static bool Latches(bool past, bool wasPast, bool firstLook, bool kept, bool asked, bool mayLatch, bool stopMade = false)
        {
            if (!past || !mayLatch)
                return false;
            if (asked)
                return true;
            if (stopMade)
                return false;
            return firstLook ? !kept : !wasPast;
        }
    }
}
