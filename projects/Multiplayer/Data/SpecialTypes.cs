using System;

namespace Multiplayer.Data
{
	/// <summary>What a special instruction applies to: the whole run, one track, or places of the route.</summary>
	public enum SpecialScope : byte
	{
		None,
		Train,
		Track,
		AllStations,
		StoppingStations,
		BypassedStations,
		NamedStations,
		WorkZones,
		Signals,
		PositionRange
	}

	public enum SpecialDirection : byte
	{
		Any,
		Up,
		Down
	}

	/// <summary>A row of an instruction's program.</summary>
	public enum SpecialBlockType : byte
	{
		If,
		And,
		Or,
		ElseIf,
		Else,
		Then,
		WaitUntil,
		While,
		Repeat,
		Until
	}

	public enum SpecialCondition : byte
	{
		None,
		StationApproaching,
		StationFrontReachesStart,
		StationInside,
		StationRearClearsEnd,
		StationStopping,
		StationBypassing,
		Distance,
		BetweenPositions,
		ZoneApproaching,
		ZoneInside,
		ZoneLeaving,
		ZoneCleared,
		ZoneInstruction,
		SignalAspect,
		AiStatusIs,
		IdleCauseIs,
		SpeedAbove,
		SpeedBelow,
		ClockBetween,
		LateBy,
		EarlyBy,
		Elapsed,
		OnTrack,
		PastConnection,
		Holding,
		Restricted,
		EmergencySafe,
		RunningUp,
		RunningDown
	}

	/// <summary>The part of the train a distance condition measures from.</summary>
	public enum SpecialSubject : byte
	{
		Front,
		Rear
	}

	public enum SpecialCompare : byte
	{
		AtMost,
		AtLeast
	}

	/// <summary>Where a row's action or condition takes its place.</summary>
	public enum SpecialPoint : byte
	{
		None,
		Trigger,
		TrainFront,
		PlaceStart,
		PlaceEnd,
		StationStop,
		NextSignal,
		Position,
		Region,
		UntilRemoved
	}

	/// <summary>How a horn pattern is laid over a place: whole at the point, or one blast spread evenly.</summary>
	public enum SpecialDistribution : byte
	{
		None,
		Evenly
	}

	public enum SpecialAction : byte
	{
		None,
		SetSpeedControl,
		EditSpeedControl,
		RemoveSpeedControl,
		ProceedRestricted,
		Horn,
		HoldAtNextStation,
		HoldAtNextSignal,
		HoldAtLocation,
		ReleaseHold,
		WorkZoneInstruction,
		ClearWorkZoneInstruction,
		HoldDoorsOpen,
		DoorReopenAfter,
		CloseDoorsNow,
		SkipNextStop,
		ResumeTimetable,
		AuthorizeDeparture,
		SetDwellTime,
		SkipJourneyStep,
		GiveRoute,
		Uncouple,
		Report,
		SpawnTfo
	}

	/// <summary>The train's controls an instruction's run owns; several at once.</summary>
	[Flags]
	public enum SpecialControls : byte
	{
		None = 0,
		Speed = 1,
		Horn = 2,
		Hold = 4,
		Service = 8,
		WorkZone = 16,
		Doors = 32,
		Dwell = 64,
		Journey = 128
	}

	public enum SpecialRepeat : byte
	{
		None,
		Times,
		EveryPlace
	}

	public enum SpecialRunState : byte
	{
		Waiting,
		Active,
		Done
	}

	public enum SpecialPlaceKind : byte
	{
		Train,
		Track,
		Station,
		Zone,
		Signal,
		Range
	}

	/// <summary>The aspects a signal condition asks about; several at once.</summary>
	[Flags]
	public enum SpecialSignalAspects
	{
		None = 0,
		Red = 1,
		Yellow = 2,
		Green = 4,
		OffOrDark = 8,
		Failed = 16,
		Flicker = 32
	}
}
