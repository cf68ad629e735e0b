/*
 * Carries the wait a train may spend at an unknown signal. Parse reads it from an environment
 * lookup and accepts up to one day. The constructor turns any non-positive value into the 30
 * second default. Refuse checks an offered value against the narrower 10 second to 30 minute
 * range. DispatcherAiSettingsData and AiRequestNotice are plain field bags for the settings with
 * who set them and when, and for a waiting train's alarm.
 */
using System;
using System.Globalization;
using Multiplayer.Data;

namespace Multiplayer.Data
{
    public sealed class AiRequestSettings
{
    public const string UnknownSignalVariable = "OBND_MP_AI_UNKNOWN_SIGNAL_SECONDS";

    public const int DefaultUnknownSignalSeconds = 30;
    public const int MinimumUnknownSignalSeconds = 10;
    public const int MaximumUnknownSignalSeconds = 30 * 60;
    public const int MaximumEnvironmentSeconds = 24 * 60 * 60;

    public AiRequestSettings(int unknownSignalSeconds = DefaultUnknownSignalSeconds,
        string setBy = "", long setUnixMs = 0L)
    {
        // Positive, so constructing from a non-positive value is a default rather than an exception.
        UnknownSignalSeconds = unknownSignalSeconds > 0 ? unknownSignalSeconds : DefaultUnknownSignalSeconds;
        SetBy = setBy ?? string.Empty;
        SetUnixMs = setUnixMs;
    }

    public int UnknownSignalSeconds { get; private set; }

    public long UnknownSignalMs
    {
        // Multiplies as long so that a large seconds value cannot overflow int; 30 s gives 30000
        // ms.
        get { return UnknownSignalSeconds * 1000L; }
    }

    public string SetBy { get; private set; }
    public long SetUnixMs { get; private set; }

    /// <summary>
    /// Reads the wait from the environment; a missing, non-positive or over-long value gives the default.
    /// </summary>
    public static AiRequestSettings Parse(Func<string, string> environment)
    {
        if (environment == null)
        {
            throw new ArgumentNullException("environment");
        }
        string raw = environment(UnknownSignalVariable);
        int seconds;
        // For example "45" gives 45 s, while empty, "0", "-5", "abc" or "90000" (over a day) all
        // give the 30 s default.
        if (!string.IsNullOrEmpty(raw)
            && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)
            && seconds > 0 && seconds <= MaximumEnvironmentSeconds)
        {
            return new AiRequestSettings(seconds);
        }
        return new AiRequestSettings(DefaultUnknownSignalSeconds);
    }
        public static string Refuse(int seconds)
    {
    // Returns null when the value is acceptable, so callers test for null. The message shows the
    // maximum divided by 60, so 1800 s reads as 30 minutes.
    if (seconds < MinimumUnknownSignalSeconds || seconds > MaximumUnknownSignalSeconds)
    {
        return "The unknown signal wait time must be between "
        + MinimumUnknownSignalSeconds + " seconds and "
        + MaximumUnknownSignalSeconds / 60 + " minutes.";
    }
    return null;
}
}

public class DispatcherAiSettingsData
    {
        public int UnknownSignalSeconds;
        public string By;
        public long UnixMs;

        public int DefaultDwellSeconds;
        public string DefaultDwellBy;
        public long DefaultDwellUnixMs;

        public DispatcherAiSettingsData()
        {
        }
        }

/// <summary>
/// The unknown signal alarm: which train is awaiting instructions and when the wait began.
/// </summary>
public sealed class AiRequestNotice
{
    public int TrainId;

    public AiStatusData Facts;
    public long SinceUnixMs;

    public long Clock;

    public long WaitedMs;
}
}
