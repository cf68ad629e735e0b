using Multiplayer.Data;
namespace OpenBve.Multiplayer {
    internal static partial class CouplerAdapters {
        /// <summary>What the adapter button asks for at an end: the fitted adapter off, otherwise one on.</summary>
        private static void CouplerAdapterKind(ConsistEnd end, out CouplerAdapterCommandKind kind) { kind = OwnEnd(end)?.Adapter == CouplerAdapterDisplay.Installed ? CouplerAdapterCommandKind.Remove : CouplerAdapterCommandKind.Install; }
    }
}
