namespace OpenBve.Multiplayer {
	// What the watcher is told about this client's train and clocks for one frame.
	internal struct FalseAspectFrame {
		internal object Train;
		internal double Front;
		internal double Speed;
		internal bool PersonDriving;
		internal bool Connected;
		internal bool Jumping;
		internal int ClientId;
		internal double DtReal;
		internal double DtSimulated;
		internal double TimeFactor;
		internal double RouteTime;
		internal double SharedClock;
		internal double FlashClock;
	}
}
