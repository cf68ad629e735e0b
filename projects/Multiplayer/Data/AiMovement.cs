using System;
using Multiplayer.Data;

namespace Multiplayer.Data
{
    public sealed class HandBackLapse
    {
        public AiOrdersData Orders;
public int StationIndex = -1;

/// <summary>
/// Where it sits along the line.
/// </summary>
public double Position = double.NaN;
}

    public class HandBackData
{
public int TrainId;
public int PlayerId;

public int StationIndex;
public string StationName;
public int RailIndex;
public double TrackPosition = double.NaN;
}


/// <summary>
/// Pure geometry of an overshoot, kept free of OpenBVE types.
/// </summary>
public static class AiOvershoot
{
public const double DoorInterlockGivesUpSeconds = 10.0;

    /// <summary>
    /// Inclusive, so a door refused for exactly 10 seconds already counts as given up.
    /// </summary>
    public static bool GivesUpDoors(double refusedSeconds)
        => refusedSeconds >= DoorInterlockGivesUpSeconds;

    /// <summary>
    /// How far past its stop the train has run, in metres, or NaN if it has not run past the
    /// tolerance. NaN for every non-finite position, so a measurement that could not be made is
    /// never an overshoot.
    /// </summary>
    public static double Measure(
        double stopPosition, double forwardTolerance, double backwardTolerance,
        double front, bool reverse)
    {
        if (double.IsNaN(stopPosition) || double.IsNaN(front)
            || double.IsInfinity(stopPosition) || double.IsInfinity(front))
        {
            return double.NaN;
        }
        // A reverse run uses the backward tolerance. A NaN or negative tolerance counts as zero,
        // so any run past the stop is reported.
        double tolerance = reverse ? backwardTolerance : forwardTolerance;
        if (double.IsNaN(tolerance) || tolerance < 0.0)
        {
            tolerance = 0.0;
        }
        // In reverse the sign flips: a stop at 100 with the front at 97 gives 3 m.
        double overshoot = reverse ? (stopPosition - front) : (front - stopPosition);
        return overshoot >= tolerance ? overshoot : double.NaN;
    }

    public static bool IsOvershoot(
        double stopPosition, double forwardTolerance, double backwardTolerance,
        double front, bool reverse)
        => !double.IsNaN(Measure(stopPosition, forwardTolerance, backwardTolerance, front, reverse));

    /// <summary>
    /// How many of the train's cars are still at the platform: the consist length is divided into
    /// equal car lengths and the cars wholly past the mark are taken off. When the consist length is
    /// not known 0 is returned rather than a guess.
    /// </summary>
public static int CarsAtPlatform(double overshootMetres, int cars, double consistLength)
{
    // Written as !(> 0) so that a NaN length also returns 0.
    if (cars <= 0 || !(consistLength > 0.0) || double.IsInfinity(consistLength))
    {
        return 0;
    }
    if (double.IsNaN(overshootMetres) || overshootMetres <= 0.0)
    {
        return cars;
    }
    if (overshootMetres >= consistLength)
    {
        return 0;
    }
    // For example, 8 cars over 160 m are 20 m each. A 45 m overshoot clears 2 whole cars, leaving
    // 6.
    double carLength = consistLength / cars;
    int carsClearOfMark = (int)Math.Floor(overshootMetres / carLength);
    return Math.Max(0, Math.Min(
        cars, cars - carsClearOfMark));
}
}
}
