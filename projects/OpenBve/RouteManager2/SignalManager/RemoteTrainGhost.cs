/*
 * Occupies a route's sections for a remote client's train, as an AbstractTrain whose only geometry
 * is a rear and a front position. Occupy resolves a span, enters the sections it covers and leaves
 * those it no longer covers. It remembers the route, its section array and the first and last held
 * index. Release leaves every section of a route that contains the ghost. Section states are
 * recomputed only when an Enter or Leave happened.
 */
using System;
using OpenBveApi.Runtime;
using OpenBveApi.Textures;
using OpenBveApi.Trains;
using OpenBveApi.Routes;

namespace RouteManager2.SignalManager
{
    public sealed class RemoteTrainGhost : AbstractTrain
    {
        public readonly int OwnerClientId;
        public const double MaximumLength = 500.0;
        /// <summary>
        /// Largest forward step since the previous Occupy on the same route that still counts as
        /// running on.
        /// </summary>
        public const double RunningOnLimit = 100.0;
        private CurrentRoute heldRoute;
        private Section[] heldSections;
        private double rear;
        private double front;
        private int heldFirst = -1;
        private int heldLast = -1;

        public RemoteTrainGhost(int ownerClientId)
        {
            OwnerClientId = ownerClientId;
            State = TrainState.Disposed;
            Type = TrainType.RemotePlayerTrain;
            Station = -1;
            LastStation = -1;
            CurrentSectionIndex = -1;
            CurrentSectionLimit = double.PositiveInfinity;
        }

        public override double FrontCarTrackPosition
        {
            get { return front; }
        }

        public override double RearCarTrackPosition
        {
            get { return rear; }
        }

        public override double Length
        {
            get { return front - rear; }
        }

        public override bool StandsInFor(AbstractTrain train)
        {
            // Matches only a train that is not a ghost and whose remote operator is this owner; a
            // negative owner matches nothing.
            return train != null && !(train is RemoteTrainGhost)
                && OwnerClientId >= 0 && train.RemoteOperatorClientId == OwnerClientId;
        }

        public bool HoldsSections
        {
            get { return heldRoute != null && heldFirst >= 0; }
        }

        public void GivePassesTo(AbstractTrain train) { TransferPasses(this, train); }
        public void TakePassesFrom(AbstractTrain train) { TransferPasses(train, this); }

        private void TransferPasses(AbstractTrain from, AbstractTrain to)
        {
            if (heldSections == null || heldFirst < 0) return;
            // Covers only the held range, bounded by the array length, and skips null sections.
            for (int i = heldFirst; i <= heldLast && i < heldSections.Length; i++)
                heldSections[i]?.TransferPass(from, to);
        }

        public int FirstSectionIndex
        {
            get { return heldFirst; }
        }

        public int LastSectionIndex
        {
            get { return heldLast; }
        }

        public bool Occupy(CurrentRoute route, double rearTrackPosition, double frontTrackPosition)
        {
            if (route?.Sections == null) return false;
            // On failure the ghost keeps its previous span and sections and returns false.
            if (!CurrentRoute.TryResolveSpan(ref rearTrackPosition, ref frontTrackPosition)
                || !IsOnTheRailway(route, rearTrackPosition, frontTrackPosition))
                return false;
            double previousFrontTrackPosition = front;
            int previousLast = heldLast;
            // The running flags hold only when the ghost already held sections of this same route
            // and array. Example: a previous front of 1000 and a new front of 1030 is running
            // down, because 30 < 100; a jump to 1150 is not.
            bool moved = (object)heldRoute == (object)route && heldSections == route.Sections
                && heldFirst >= 0;
            bool runningDown = moved && frontTrackPosition > previousFrontTrackPosition
                && frontTrackPosition - previousFrontTrackPosition < RunningOnLimit;
            bool rearRunningDown = moved && rearTrackPosition > rear
                && rearTrackPosition - rear < RunningOnLimit;
            rear = rearTrackPosition;
            front = frontTrackPosition;

            // On a different route, every old section there is released. If the same route swapped
            // its section array, the old array's sections are left and the indices reset, so the
            // loops below start from nothing.
            if (heldRoute != null && (object)heldRoute != (object)route)
                Release(heldRoute);
            else if (heldSections != null && heldSections != route.Sections)
            {
                for (int i = heldFirst; i <= heldLast && i < heldSections.Length; i++)
                    heldSections[i]?.Leave(this, false);
                heldFirst = -1;
                heldLast = -1;
            }

            bool changed = false;
            Section[] sections = route.Sections;
            int first;
            int last;
            route.GetSpanSectionRange(rearTrackPosition, frontTrackPosition, out first, out last);
            if (heldFirst >= 0)
                for (int i = heldFirst; i <= heldLast && i < sections.Length; i++)
                {
                    // Held sections outside the new range are left, or all of them when there is
                    // no new range. The flag marks sections dropped behind the rear while running
                    // on.
                    if (first >= 0 && i >= first && i <= last) continue;
                    if (sections[i].Exists(this))
                    {
                        sections[i].Leave(this, rearRunningDown && (first < 0 || i < first));
                        changed = true;
                    }
                }
            if (first >= 0)
                for (int i = first; i <= last; i++)
                {
                    if (!sections[i].Exists(this))
                    {
                        // The flag marks sections entered beyond the previous last held index
                        // while running on.
                        sections[i].Enter(this, runningDown && i > previousLast);
                        changed = true;
                    }
                }

            heldFirst = first;
            heldLast = last;
            // With no section under the span the ghost holds nothing, so HoldsSections turns
            // false.
            heldRoute = first >= 0 ? route : null;
            heldSections = first >= 0 ? sections : null;

            if (changed)
                route.UpdateAllSections();
            // Reports whether any section was entered or left, not whether the ghost now holds
            // sections.
            return changed;
        }

        private static bool IsOnTheRailway(CurrentRoute route, double rearTrackPosition, double frontTrackPosition)
        {
            // Spans longer than MaximumLength are refused. A route with no known extent accepts
            // any position; otherwise the span must lie within that extent widened by
            // MaximumLength on each side.
            if (frontTrackPosition - rearTrackPosition > MaximumLength) return false;
            double lowest;
            double highest;
            if (!route.TryGetRailwayExtent(out lowest, out highest)) return true;
            return rearTrackPosition >= lowest - MaximumLength
                && frontTrackPosition <= highest + MaximumLength;
        }

        public bool Release(CurrentRoute route)
        {
            bool changed = false;
            Section[] sections = route?.Sections;
            // Scans every section of the route, not just the held range. Held state resets only
            // when this is the held route.
            if (sections != null)
                for (int i = 0; i < sections.Length; i++)
                {
                    if (sections[i] != null && sections[i].Exists(this))
                    {
                        sections[i].Leave(this, false);
                        changed = true;
                    }
                }
            if ((object)route == (object)heldRoute)
            {
                heldRoute = null;
                heldSections = null;
                heldFirst = -1;
                heldLast = -1;
            }
            if (changed)
            {
                route.UpdateAllSections();
            }
            return changed;
        }
    }
}
