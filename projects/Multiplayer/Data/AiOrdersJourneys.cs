/*
 * Holds the book's shared state and hands out journey actions as a train's steps are done.
 * TakeJourneyActionsDue remembers, per train and keyed by the active journey, how far it has
 * handed out. SkippedJourneyStep marks steps whose actions are not to be given.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>
        /// Public methods lock on this before touching the dictionaries below.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly Dictionary<int, AiOrdersData> orders = new Dictionary<int, AiOrdersData>();
        private readonly Dictionary<int, JourneyActionsState> journeyActions = new Dictionary<int, JourneyActionsState>();
        private readonly Dictionary<int, long> joinedAt = new Dictionary<int, long>();

        /// <summary>
        /// Progress for one journey: its key, the step count already handed out, and the steps
        /// skipped.
        /// </summary>
        private sealed class JourneyActionsState {
            internal string Key = string.Empty;
            internal int Taken = -1;
            internal readonly HashSet<int> Skipped = new HashSet<int>();
        }

        /// <summary>
        /// The journey actions that have come due since the last call, for the train's active journey. Empty when there are none.
        /// </summary>
        public List<AiJourneyActionData> TakeJourneyActionsDue(int trainId) {
            lock (lockObject) {
                AiJourneyData journey = orders.TryGetValue(trainId, out AiOrdersData current) ? AiPaths.Active(current) : null;
                if (journey == null) {
                    journeyActions.Remove(trainId);
                    return new List<AiJourneyActionData>();
                }
                string key = AiJourneys.Key(journey);
                // A different journey key starts the count afresh.
                if (!journeyActions.TryGetValue(trainId, out JourneyActionsState state) || state.Key != key) {
                    state = new JourneyActionsState { Key = key };
                    journeyActions[trainId] = state;
                }
                int done = Math.Min(current.JourneyStepsDone, journey.Steps.Count);
                // Nothing is handed out twice: with 3 taken and 3 steps done, the list is empty.
                if (done <= state.Taken) return new List<AiJourneyActionData>();
                List<AiJourneyActionData> due = AiJourneys.ActionsDue(journey, state.Taken, done, state.Skipped);
                state.Taken = done;
                return due;
            }
        }

        // Callers lock.
        private void SkippedJourneyStep(int trainId, AiJourneyData journey, int step) {
            string key = AiJourneys.Key(journey);
            if (!journeyActions.TryGetValue(trainId, out JourneyActionsState state) || state.Key != key) {
                state = new JourneyActionsState { Key = key, Taken = step };
                journeyActions[trainId] = state;
            }
            state.Skipped.Add(step);
        }
    }
}
