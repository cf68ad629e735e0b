namespace RouteManager2.SignalManager
{
    /// <summary>A ghost that began or stopped holding sections, with the span it held.</summary>
    public sealed class RemoteGhostChange
    {
        public int ClientId;
        public bool Holds;
        public string Reason;
        public int FirstSection;
        public int LastSection;
        public double Rear;
        public double Front;
    }
}
