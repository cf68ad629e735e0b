using System;

namespace RouteManager2.SignalManager {
	/// <summary>The class of a signal aspect as a false aspect sees it.</summary>
	public enum FalseAspectClass {
		None,
		Red,
		Caution,
		Clear
	}

	/// <summary>The classes a signal can show.</summary>
	[Flags]
	public enum FalseAspectClasses {
		None = 0,
		Red = 1,
		Caution = 2,
		Clear = 4
	}

	/// <summary>Where an encounter stands.</summary>
	public enum FalseAspectEncounterState {
		Outside,
		Settling,
		Waiting,
		Showing,
		Done,
		Aborted
	}

	/// <summary>Why an encounter was abandoned.</summary>
	public enum FalseAspectAbortReason {
		None,
		TrainChanged,
		Jumped,
		BackedOut,
		Reset,
		Replaced,
		NoTrain,
		Passed,
		NoFalse
	}

	/// <summary>Why a false epoch that was drawn came to an end.</summary>
	public enum FalseAspectEndReason {
		Completed,
		Passed,
		TooClose,
		NotEligible,
		Aborted
	}
}
