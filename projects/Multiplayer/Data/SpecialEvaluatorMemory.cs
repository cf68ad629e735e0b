/*
 * Wraps a single string set that starts empty and ignores duplicate adds.
 */
using System.Collections.Generic;

namespace Multiplayer.Data
{
    public sealed class SpecialEvaluatorMemory
    {
        public readonly HashSet<string> Rearmed = new HashSet<string>();
    }
}
