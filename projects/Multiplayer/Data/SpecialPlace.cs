/*
 * Describes one place by kind, key and bounds; Index defaults to -1 and every double defaults to
 * NaN, so those values read as unset until assigned.
 */
using System;

namespace Multiplayer.Data
{
    public sealed class SpecialPlace
    {
        public SpecialPlaceKind Kind;
        public string Key = string.Empty;
        public int Index = -1;
        public string Name = string.Empty;

        public double Lower = double.NaN;
        public double Upper = double.NaN;

        public bool Stopping;
        public double Stop = double.NaN;
        public double Entry = double.NaN;
        public double Exit = double.NaN;
    }
}
