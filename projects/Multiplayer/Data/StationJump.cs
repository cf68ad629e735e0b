/*
 * Holds the data about moving a train to a station and the sentences for refused jumps.
 * StationJumpResultData carries the answer, built by For. StationJumpClaimData carries a train's
 * station claim with rear and front positions and whether it was granted. StationJumpText provides
 * fixed refusal sentences and builders that insert train, station and occupant names. Its Duration
 * helper formats how long a jump was held.
 */
using System;

namespace Multiplayer.Data
{
    /// <summary>
    /// The answer to a request to put a train at a station. <see cref="Reason"/> is the sentence a player is
    /// to be shown.
    /// </summary>
    public class StationJumpResultData
    {
        public int TrainId;
        public int StationIndex;
        public string StationName;
        public bool Jumped;

        /// <summary>Why the train was not jumped, or null when it was.</summary>
        public string Reason;

        public bool OwnRequest;

        /// <summary>
        /// The reason is dropped whenever jumped is true, so a successful result never carries one.
        /// A blank route name leaves StationName null.
        /// </summary>
        public static StationJumpResultData For(int trainId, int stationIndex, string routeStationName, bool jumped, string reason)
        {
            return new StationJumpResultData()
            {
                TrainId = trainId,
                StationIndex = stationIndex,
                StationName = StationJumpText.PlainName(routeStationName),
                Jumped = jumped,
                Reason = jumped ? null : reason
            };
        }
    }

    public class StationJumpClaimData
    {
        public int TrainId;
        public int StationIndex;

        public double Rear;

        public double Front;

        public bool Granted;

        public string Reason;
    }

    public static class StationJumpText
    {
        public const string NotStopped = "The train was not stopped with the brakes applied.";
        public const string NoSuchStation = "That station is not on the route.";
        public const string NotConfirmed = "The server did not confirm the stop was clear, so the train was not moved.";
        public const string NotExpected = "The jump had been called off or replaced by the time the train could be moved. Send it again if it is still wanted.";

        /// <summary>
        /// A blank occupant name falls back to "another train".
        /// </summary>
        public static string Occupied(string stationName, string occupantName)
        {
            return string.IsNullOrWhiteSpace(occupantName)
                ? stationName + " is occupied by another train."
                : stationName + " is occupied by " + occupantName + ".";
        }

        public static string Unchecked(string stationName)
        {
            return "Whether " + stationName + " is clear could not be checked.";
        }

        /// <summary>
        /// The held time is shown through Duration, rounded up to whole seconds or whole minutes.
        /// </summary>
        public static string CalledOff(long heldMs)
        {
            return "The train was not brought to a stand and jumped within " + Duration(heldMs) + ", so the jump was called off.";
        }

        public static string AlreadyJumping(string trainName, string stationName)
        {
            return trainName + " is already being jumped to " + stationName + ". Try again once that jump has finished.";
        }

        public static string JustJumped(string trainName, string stationName)
        {
            return trainName + " has only just been jumped to " + stationName + ", so the stop is not clear.";
        }

        public static string LandingOnTheSameTrack(string trainName, string stationName)
        {
            return trainName + " is being jumped to " + stationName + ", onto track this train would stand on. Try again once that jump has finished.";
        }

        public static string SpawnWaitsForJump(string trainName, string stationName)
        {
            return trainName + " is being jumped to " + stationName + ", onto the place the train would stand; it is put into service once that jump has landed or been refused.";
        }

        public static string BeingSpawned(string trainName, string stationName)
        {
            return trainName + " is being put into service at " + stationName + ", so the stop is not clear.";
        }

        public static string InGame(string stationName, string reason)
        {
            // The reason is appended unchanged after the colon. For example, InGame(name,
            // NotStopped) ends with "The train was not stopped with the brakes applied."
            return "Jump to " + stationName + " refused: " + reason;
        }

        /// <summary>A route's own station name, trimmed; null when it is blank.</summary>
        public static string PlainName(string routeStationName)
        {
            return string.IsNullOrWhiteSpace(routeStationName) ? null : routeStationName.Trim();
        }

        /// <summary>
        /// Rounds up to whole seconds, with at least one second. Exact multiples of 60 are shown in
        /// minutes. For example, 61500 ms gives "62 seconds", 60000 gives "1 minute", 120000 gives
        /// "2 minutes", and 90000 gives "90 seconds".
        /// </summary>
        private static string Duration(long ms)
        {
            long seconds = Math.Max(1L, (ms + 999L) / 1000L);
            return seconds % 60L == 0L
                ? (seconds / 60L) + (seconds == 60L ? " minute" : " minutes")
                : seconds + " seconds";
        }
    }
}
