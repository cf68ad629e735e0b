using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>Rules for a standard AI train's track path carrying it off Track 0.</summary>
public static class AiPaths
{
	/// <summary>The prefix of a train's path id.</summary>
	public const string IdPrefix = "ai";

	/// <summary>A train's path id: "ai" + its train id.</summary>
	public static string IdOf(int trainId)
	{
		return IdPrefix + trainId.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>The margin, in metres, added beyond a join for a reclaim position.</summary>
	public const double ReclaimMargin = 25;

	public const double ClearOfJoinMargin = 25;

	/// <summary>How "Until instructed" is labelled where the dispatchers pick a reclaim
	/// position.</summary>
	public const string UntilInstructedLabel = "Until instructed";

	/// <summary>The label of a Track 0 reclaim position.</summary>
	public const string ReclaimLabel = "Track 0 reclaim position";

	/// <summary>True when <paramref name="orders"/> carries a standard AI train's track path.</summary>
	public static bool HasPath(AiOrdersData orders)
	{
		return AiJourneys.HasSteps(orders?.AiPath);
	}

	/// <summary>The AI train's instructions: its own journey when it has steps, else its
	/// <see cref="AiOrdersData.AiPath"/>. Null is no instructions at all.</summary>
	public static AiJourneyData Active(AiOrdersData orders)
	{
		if (orders == null)
		{
			return null;
		}
		if (AiJourneys.HasSteps(orders.Journey))
		{
			return orders.Journey;
		}
		return HasPath(orders) ? orders.AiPath : null;
	}

	/// <summary>True when <paramref name="orders"/> carries a standard AI train's track path
	/// and no journey, whether the path is running or finished.</summary>
	public static bool IsStandard(AiOrdersData orders)
	{
		return orders != null && !AiJourneys.HasSteps(orders.Journey) && HasPath(orders);
	}

	/// <summary>True when <paramref name="orders"/> carries a track path with steps still
	/// to be done.</summary>
	public static bool IsRunning(AiOrdersData orders)
	{
		return IsStandard(orders) && orders.JourneyStepsDone < orders.AiPath.Steps.Count;
	}

	/// <summary>True when <paramref name="orders"/> carries a standard AI train's track path
	/// with every step done.</summary>
	public static bool IsFinished(AiOrdersData orders)
	{
		return IsStandard(orders) && orders.JourneyStepsDone >= orders.AiPath.Steps.Count;
	}

	public static bool EndsOnTrack0(AiJourneyData path)
	{
		return AiJourneys.HasSteps(path) && path.Steps[path.Steps.Count - 1]?.RailIndex == 0;
	}

	/// <summary>True when the path is finished and its last step is on Track 0.</summary>
	public static bool CompletedOnTrack0(AiOrdersData orders)
	{
		return IsFinished(orders) && EndsOnTrack0(orders.AiPath);
	}

	/// <summary>Where a path that ends on Track 0 puts the train, in corridor metres: NaN
	/// when it does not end there.</summary>
	public static double ReclaimPositionOf(AiJourneyData path)
	{
		return EndsOnTrack0(path) ? path.Steps[path.Steps.Count - 1].Position : double.NaN;
	}

	/// <summary>A connection's join position plus its train's length and the margin, in
	/// corridor metres.</summary>
	public static double ReclaimPositionAfter(double @join, double trainLength)
	{
		return @join + Math.Max(0, SpawnRules.IsFinite(trainLength) ? trainLength : 0) + AiPaths.ReclaimMargin;
	}

	/// <summary>The reason a train of <paramref name="kind"/> may not follow a track
	/// path off Track 0, or null when it may.</summary>
	public static string KindRefusal(AiTrainKind kind)
	{
		if (kind == AiTrainKind.PlayerAi)
		{
			return "A player's own train in AI Mode stays on Track 0: its player can switch the AI off at any moment, and players drive on Track 0 only.";
		}
		if (kind == AiTrainKind.KeptTrain)
		{
			return null;
		}
		return "Only a train the AI drives for the dispatchers can be sent off Track 0.";
	}

	/// <summary>The reason a train's planned path may not be cancelled, or null when it may.</summary>
	public static string SetRefusal(AiOrdersData orders, AiJourneyData path)
	{
		if (orders?.Journey != null)
		{
			return "That train is a TFO: plan its route in the Route Planner and assign it there.";
		}
		return !AiJourneys.HasSteps(path) && !HasPath(orders) ? "The train has no track path to cancel." : null;
	}

	/// <summary>The reason a track path is not one a standard AI train can carry out, or
/// null when it is. A path with no steps is valid.</summary>
	public static string Refusal(AiJourneyData path)
	{
		if (!AiJourneys.HasSteps(path))
		{
			return null;
		}

		if (path.RunsDown)
		{
			return "A standard AI train runs up the line: a track path never turns it round.";
		}

		if (path.End != AiJourneyEnd.HoldForDispatcher)
		{
			return "A track path never takes a standard AI train out of service: it ends holding, or back on Track 0.";
		}

		bool off = path.RailIndex != 0;
		foreach (AiJourneyStepData step in path.Steps)
		{
			off |= step != null ? step.RailIndex != 0 : false;
		}

		if (!off)
		{
			return "On Track 0 the train runs its timetable: a track path takes it off Track 0, or back onto it.";
		}

		return AiJourneys.Refusal(path, true);
	}

	/// <summary>Where a train's track path runs, in the dispatchers' words: the rail
	/// changes it makes, and what it does at its last step.</summary>
	public static string Describe(AiJourneyData path)
	{
		if (!AiJourneys.HasSteps(path))
		{
			return "no track path";
		}

		List<string> runs = new List<string>();
		int current = path.RailIndex;
		foreach (AiJourneyStepData step in path.Steps)
		{
			if (step != null && step.RailIndex != current)
			{
				runs.Add("Track " + current.ToString(CultureInfo.InvariantCulture) + " to Track " + step.RailIndex.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(step.ConnectionId) ? string.Empty : " by " + step.ConnectionId));
				current = step.RailIndex;
			}
		}

		AiJourneyStepData end = path.Steps[path.Steps.Count - 1];
		string after = end.RailIndex == 0 ? end.Kind == AiJourneyStepKind.Pass ? "reclaim position " + AiReclaim.PositionWords(end.Position) + ", then its timetable" : "stopping at " + AiReclaim.PositionWords(end.Position) + " on Track 0, then its timetable" : "holding on Track " + end.RailIndex.ToString(CultureInfo.InvariantCulture) + " at " + AiReclaim.PositionWords(end.Position);
		return "track path " + (string.IsNullOrEmpty(path.TfoId) ? "?" : path.TfoId) + ", " + (runs.Count == 0 ? "on Track " + current : string.Join(", ", runs)) + ", " + after;
	}
}
}
