using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Multiplayer.Data {
    /// <summary>The refusals and the arithmetic for confirmed track connections. They are pure
    /// functions of data, so the editor, the driver's markers and the report of a place can all
    /// use the same ones.</summary>
    public static class TrackConnections {
        /// <summary>The most connections an overlay may hold.</summary>
        public const int MaximumConnections = 400;

        /// <summary>The most connections sent on the wire at once.</summary>
        public const int MaximumOnTheWire = 1024;

        /// <summary>The most a connection may span along a track, in metres, from leaving one track
        /// to joining the other. A longer one is refused.</summary>
        public const double MaximumSpanMetres = 600.0;
        public const int MaximumIdLength = 160;
        public const int MaximumNameLength = 60;
        public const double MaximumPosition = 1.0e6;

        /// <summary>Whether a connection could be confirmed as it stands, as text a dispatcher can
        /// be told; <c>null</c> when it is fit to confirm.</summary>
        public static string Refusal(TrackConnectionData c) {
            if (c == null) return "No connection was given.";
            if (string.IsNullOrEmpty(c.Id) || c.Id.Length > MaximumIdLength) return "The connection has no id.";
            if ((c.Name ?? string.Empty).Length > MaximumNameLength) return "A connection's name can be at most " + MaximumNameLength + " characters.";
            if (!Enum.IsDefined(typeof(TrackConnectionKind), c.Kind)) return "That is not a kind of connection.";
            if (c.FromRail < 0 || c.ToRail < 0 || c.ViaRail < -1) return "The connection does not name tracks a train can run on.";
            if (c.FromRail == c.ToRail) return "A connection joins two different tracks.";
            if (c.ViaRail == c.FromRail || c.ViaRail == c.ToRail) return "A connection's helper rail is neither of the tracks it joins.";
            if (!SpawnRules.IsFinite(c.LeavePosition) || !SpawnRules.IsFinite(c.JoinPosition)
                || c.LeavePosition < 0 || c.JoinPosition < 0
                || c.LeavePosition > MaximumPosition || c.JoinPosition > MaximumPosition) {
                return "A connection's ends are track positions.";
            }
            if (c.Kind == TrackConnectionKind.Crossing) {
                if (Math.Abs(c.JoinPosition - c.LeavePosition) > 1.0) return "A crossing is one place: where the two tracks cross.";
            } else if (Math.Abs(c.JoinPosition - c.LeavePosition) > MaximumSpanMetres) return "A connection can be at most " + MaximumSpanMetres.ToString("0", CultureInfo.InvariantCulture) + " m from leaving one track to joining the other.";
            if (c.Increasing != c.JoinPosition >= c.LeavePosition) return "The connection's direction is not the one its two ends give.";
            return ProtectionRefusal(c);
        }

        /// <summary>Whether the approach trigger and rear-clearance distances are within their
        /// bounds, as text a dispatcher can be told; <c>null</c> when they are.</summary>
        public static string ProtectionRefusal(TrackConnectionData c) {
            if (c == null) return null;
            if (!(c.ApproachMetres >= 0.0) || (c.ApproachMetres > 0.0 && (c.ApproachMetres < 100.0 || c.ApproachMetres > 3000.0))) {
                return "A connection's approach trigger is between " + (100.0).ToString("0", CultureInfo.InvariantCulture) + " and " + (3000.0).ToString("0", CultureInfo.InvariantCulture) + " m ahead of the fouling point.";
            }
            if (!(c.ClearanceMetres >= 0.0) || c.ClearanceMetres > 1000.0) {
                return "A connection's rear-clearance point is at most " + (1000.0).ToString("0", CultureInfo.InvariantCulture) + " m past the fouling point.";
            }
            return null;
        }

        /// <summary>The lower and higher place a connection spans along its track.</summary>
        public static double Low(TrackConnectionData c) {
            return Math.Min(c.LeavePosition, c.JoinPosition);
        }

        public static double High(TrackConnectionData c) {
            return Math.Max(c.LeavePosition, c.JoinPosition);
        }

        /// <summary>The track at a connection's lower end: FromRail when it runs up the line,
        /// otherwise ToRail.</summary>
        public static int LowRail(TrackConnectionData c) {
            return c.JoinPosition >= c.LeavePosition ? c.FromRail : c.ToRail;
        }

        /// <summary>The track at a connection's higher end: ToRail when it runs up the line,
        /// otherwise FromRail.</summary>
        public static int HighRail(TrackConnectionData c) {
            return c.JoinPosition >= c.LeavePosition ? c.ToRail : c.FromRail;
        }

        /// <summary>The track a connection takes between its two ends: the helper rail when one is
        /// named, else the turnout's ToRail or the merge's FromRail, else none.</summary>
        public static int MiddleRail(TrackConnectionData c) {
            if (c.ViaRail >= 0) return c.ViaRail;
            switch (c.Kind) {
                case TrackConnectionKind.Diverge: return c.ToRail;
                case TrackConnectionKind.Merge: return c.FromRail;
                default: return -1;
            }
        }

        /// <summary>Whether a connection takes a train from one track to another. A crossing never
        /// does: its two tracks do not meet.</summary>
        public static bool IsTrackChange(TrackConnectionData c) {
            return c != null && c.Kind != TrackConnectionKind.Crossing && c.FromRail != c.ToRail;
        }

        /// <summary>Whether a connection has anything to do with track 0.</summary>
        public static bool TouchesRail0(TrackConnectionData c) {
            return c != null && (c.FromRail == 0 || c.ToRail == 0 || c.ViaRail == 0);
        }

        /// <summary>The connection that goes under <paramref name="id"/>, or null.</summary>
        public static TrackConnectionData Find(IEnumerable<TrackConnectionData> connections, string id) {
            if (connections == null || string.IsNullOrEmpty(id)) return null;
            foreach (TrackConnectionData c in connections) {
                if (c != null && string.Equals(c.Id, id, StringComparison.Ordinal)) return c;
            }
            return null;
        }

        /// <summary>Why a train may not use a confirmed connection from one track to another in the
        /// given direction, as a dispatcher's sentence; <c>null</c> when it may.</summary>
        public static string UseRefusal(TrackConnectionData c, int fromRail, int toRail, bool runsDown) {
            if (c == null) return "That connection is not confirmed in the route's track layout.";
            if (c.Kind == TrackConnectionKind.Crossing) return NameOf(c) + " is where two tracks cross: it is no way from one to the other.";
            int low = LowRail(c), high = HighRail(c);
            if (!(low == fromRail && high == toRail) && !(low == toRail && high == fromRail))
                return NameOf(c) + " joins Track " + low + " and Track " + high + ", not Track " + fromRail + " and Track " + toRail + ".";
            int left = runsDown ? high : low;
            if (left != fromRail)
                return NameOf(c) + " leads from Track " + left + " to Track " + (left == low ? high : low) + " for a train running " + (runsDown ? "down" : "up") + " the line, not the other way.";
            if (runsDown && toRail == 0) return "A train running down the line cannot go onto Track 0: its signals protect only trains running up it.";
            return null;
        }

        /// <summary>The words a connection is shown under: its name, or else its kind, its tracks
        /// and where it leaves the first.</summary>
        public static string NameOf(TrackConnectionData c) {
            if (c == null) return "the connection";
            if (!string.IsNullOrEmpty(c.Name)) return c.Name;
            return "the " + KindWord(c.Kind) + " from Track " + c.FromRail + " to Track " + c.ToRail + " at " + Metres(c.LeavePosition);
        }

        /// <summary>One confirmed connection, for the message board.</summary>
        public static string Describe(TrackConnectionData c) {
            if (c == null) return "no connection";
            string via = c.ViaRail >= 0 ? " via " + c.ViaRail.ToString(CultureInfo.InvariantCulture) : string.Empty;
            string speed = JunctionSpeedZones.HasZone(c) ? ", junction speed " + (string.IsNullOrEmpty(c.SpeedZoneId) ? "(route default) " : c.SpeedZoneId + " ") + JunctionSpeedZones.Speed(c.SpeedZoneKph) + " " + Metres(c.SpeedZoneStart) + "–" + Metres(c.SpeedZoneEnd) + (c.SpeedZoneEnabled ? string.Empty : " (disabled)") : string.Empty;
            return KindWord(c.Kind) + " " + c.Id + " Track " + c.FromRail.ToString(CultureInfo.InvariantCulture) + " → Track " + c.ToRail.ToString(CultureInfo.InvariantCulture) + ", "
                + Metres(c.LeavePosition) + "–" + Metres(c.JoinPosition) + via + speed;
        }

        /// <summary>What a kind of connection is called in messages.</summary>
        private static string KindWord(TrackConnectionKind kind) {
            switch (kind) {
                case TrackConnectionKind.Diverge: return "turnout";
                case TrackConnectionKind.Merge: return "merge";
                case TrackConnectionKind.Crossing: return "crossing";
                default: return "crossover";
            }
        }

        /// <summary>A track position in whole metres, for messages.</summary>
        public static string Metres(double position) {
            if (!SpawnRules.IsFinite(position)) return "an unknown place";
            return Math.Round(position).ToString("#,0", CultureInfo.InvariantCulture) + " m";
        }
    }

    /// <summary>Where along a route a train crosses between tracks. <see cref="RailAt"/> reads
    /// a train's track from a place.</summary>
    public sealed class RailPath {
        private readonly List<Crossing> crossings;

        public RailPath(IEnumerable<Crossing> crossings) {
            this.crossings = crossings == null ? new List<Crossing>() : new List<Crossing>(crossings);
            this.crossings.Sort((a, b) => a.Low.CompareTo(b.Low));
        }

        public IReadOnlyList<Crossing> Crossings { get { return crossings; } }
        public bool IsEmpty { get { return crossings.Count == 0; } }

        /// <summary>The drawable pattern of a confirmed connection: the tracks it runs between,
        /// over the whole length it spans.</summary>
        public static Crossing Of(TrackConnectionData c) {
            return new Crossing {
                ConnectionId = c.Id, Low = TrackConnections.Low(c), High = TrackConnections.High(c),
                LowRail = TrackConnections.LowRail(c), MiddleRail = TrackConnections.MiddleRail(c), HighRail = TrackConnections.HighRail(c)
            };
        }

        /// <summary>The track at <paramref name="position"/>: the low track before a crossing, the
        /// crossing's own reading within it, and the last crossing's high track past them all;
        /// <paramref name="fallback"/> when there are no crossings or the place is not a number.</summary>
        public int RailAt(double position, int fallback) {
            if (crossings.Count == 0 || double.IsNaN(position)) return fallback;
            for (int i = 0; i < crossings.Count; i++) {
                if (position < crossings[i].Low) return crossings[i].LowRail;
                if (position <= crossings[i].High) return crossings[i].RailWithin(position);
            }
            return crossings[crossings.Count - 1].HighRail;
        }

        /// <summary>The first crossing whose span holds <paramref name="position"/>, if any.</summary>
        public bool TryGetCrossingAt(double position, out Crossing crossing) {
            for (int i = 0; i < crossings.Count; i++) {
                if (crossings[i].Contains(position)) { crossing = crossings[i]; return true; }
            }
            crossing = default(Crossing);
            return false;
        }

        /// <summary>The pieces of this path between two places, each one track's run, in the order
        /// a train travelling from <paramref name="from"/> to <paramref name="to"/> meets them.</summary>
        public List<Leg> Legs(double from, double to, int fallback) {
            List<Leg> legs = new List<Leg>();
            bool down = to < from;
            double span = Math.Min(from, to);
            double beyond = Math.Max(from, to);
            List<double> marks = new List<double> { span, beyond };
            foreach (Crossing crossing in crossings) {
                foreach (double mark in new[] { crossing.Low, crossing.High, 0.5 * (crossing.Low + crossing.High) }) {
                    if (mark > span && mark < beyond) marks.Add(mark);
                }
            }
            marks.Sort();
            for (int i = 0; i + 1 < marks.Count; i++) {
                double start = marks[i], end = marks[i + 1];
                if (!(end > start)) continue;
                int rail = RailAt(0.5 * (start + end), fallback);
                if (legs.Count > 0 && legs[legs.Count - 1].Rail == rail && legs[legs.Count - 1].High == start) {
                    Leg extended = legs[legs.Count - 1];
                    extended.High = end;
                    legs[legs.Count - 1] = extended;
                } else {
                    legs.Add(new Leg { Rail = rail, Low = start, High = end });
                }
            }
            if (down) legs.Reverse();
            return legs;
        }

        public override string ToString() {
            if (crossings.Count == 0) return "no crossings";
            List<string> parts = new List<string>();
            foreach (Crossing c in crossings) parts.Add(c.LowRail.ToString(CultureInfo.InvariantCulture) + " | " + Math.Round(c.Low).ToString(CultureInfo.InvariantCulture) + "–" + Math.Round(c.High).ToString(CultureInfo.InvariantCulture) + (c.MiddleRail < 0 ? " split" : " via " + c.MiddleRail.ToString(CultureInfo.InvariantCulture)));
            parts.Add(crossings[crossings.Count - 1].HighRail.ToString(CultureInfo.InvariantCulture));
            return string.Join(" | ", parts);
        }

        /// <summary>Whether two paths say the same. An empty path and no path say so: traversing
        /// one is exactly traversing none.</summary>
        public static bool Same(RailPath a, RailPath b) {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return (a == null || a.IsEmpty) && (b == null || b.IsEmpty);
            if (a.crossings.Count != b.crossings.Count) return false;
            for (int i = 0; i < a.crossings.Count; i++) {
                Crossing x = a.crossings[i], y = b.crossings[i];
                if (x.ConnectionId != y.ConnectionId || x.Low != y.Low || x.High != y.High || x.LowRail != y.LowRail || x.MiddleRail != y.MiddleRail || x.HighRail != y.HighRail) return false;
            }
            return true;
        }

        /// <summary>The one confirmed connection a train whose rear and front are on different
        /// tracks is taken to be on: its rear must be on the connection's low or middle track and
        /// its front on its high or middle track. Of several that fit, the one whose span the
        /// train overlaps most is chosen. Nothing fits where the tracks are the same or a measured
        /// end is not a number.</summary>
        public static RailPath ForReport(IEnumerable<TrackConnectionData> connections, int frontRail, int rearRail, double rear, double front) {
            if (connections == null || frontRail == rearRail || !SpawnRules.IsFinite(rear) || !SpawnRules.IsFinite(front)) return null;
            double lowerEnd = Math.Min(rear, front), higherEnd = Math.Max(rear, front);
            Crossing? best = null;
            double bestOverlap = double.NegativeInfinity;
            foreach (TrackConnectionData c in connections) {
                if (!TrackConnections.IsTrackChange(c) || TrackConnections.Refusal(c) != null) continue;
                Crossing span = Of(c);
                if (!(rearRail == span.LowRail || (span.MiddleRail >= 0 && rearRail == span.MiddleRail)) || !(frontRail == span.HighRail || (span.MiddleRail >= 0 && frontRail == span.MiddleRail)) || rearRail == frontRail) continue;
                double overlap = Math.Min(higherEnd, span.High) - Math.Max(lowerEnd, span.Low);
                if (overlap < -1.0 || !(overlap > bestOverlap)) continue;
                bestOverlap = overlap;
                best = span;
            }
            if (best == null) return null;
            return new RailPath(new Crossing[] { best.Value });
        }

        public struct Crossing {
            public string ConnectionId;
            /// <summary>The span's low and high end along the track.</summary>
            public double Low, High;
            /// <summary>The track at <c>Low</c> and at <c>High</c>; <c>MiddleRail</c> is the track
            /// between them, or -1 where there is none.</summary>
            public int LowRail, MiddleRail, HighRail;
            public bool Contains(double position) { return position >= Low && position <= High; }
            public int RailWithin(double position) { return MiddleRail >= 0 ? MiddleRail : (position < 0.5 * (Low + High) ? LowRail : HighRail); }
        }

        public struct Leg {
            public int Rail;
            public double Low, High;
        }
    }

    /// <summary>Every place along each track where a stationary train would stand in the way of
    /// something on that track, kept as merged spans per track. Track 0 holds none.</summary>
    public sealed class RailFouling {
        /// <summary>How close, in metres, counts as fouling when spans are found with
        /// <see cref="Where"/>.</summary>
        public const double Clearance = 3.5;

        /// <summary>How far beyond a train, in metres, the line is searched.</summary>
        public const double SearchBeyond = 100.0;

        /// <summary>The step, in metres, a search moves by.</summary>
        public const double SampleStep = 1.0;

        public struct Span {
            /// <summary>The span's low and high end along one track.</summary>
            public double Low, High;
        }

        private readonly Dictionary<int, List<Span>> spans = new Dictionary<int, List<Span>>();

        public void Add(int rail, double low, double high) {
            if (rail == 0 || !(high >= low)) return;
            List<Span> entry;
            if (!spans.TryGetValue(rail, out entry)) spans[rail] = entry = new List<Span>();
            entry.Add(new Span { Low = low, High = high });
            entry.Sort((a, b) => a.Low.CompareTo(b.Low));
            for (int i = entry.Count - 1; i > 0; i--) {
                if (entry[i].Low <= entry[i - 1].High) {
                    entry[i - 1] = new Span { Low = entry[i - 1].Low, High = Math.Max(entry[i - 1].High, entry[i].High) };
                    entry.RemoveAt(i);
                }
            }
        }

        /// <summary>Whether a stationary train on <paramref name="rail"/> would stand in the way
        /// of something at <paramref name="position"/> on it.</summary>
        public bool Fouls(int rail, double position) {
            Span span;
            return TryGetSpan(rail, position, out span);
        }

        /// <summary>The span of <paramref name="rail"/> that holds <paramref name="position"/>,
        /// if one does.</summary>
        public bool TryGetSpan(int rail, double position, out Span span) {
            span = default(Span);
            List<Span> test;
            if (rail == 0 || !spans.TryGetValue(rail, out test)) return false;
            foreach (Span candidate in test) {
                if (position >= candidate.Low && position <= candidate.High) { span = candidate; return true; }
            }
            return false;
        }

        /// <summary>The spans a rail holds, in order along the line.</summary>
        public IReadOnlyList<Span> SpansOf(int rail) {
            List<Span> test;
            return spans.TryGetValue(rail, out test) ? test : (IReadOnlyList<Span>)new Span[0];
        }

        /// <summary>The rails that hold anything at all.</summary>
        public IEnumerable<int> Rails { get { return spans.Keys; } }

        /// <summary>The spans between <paramref name="from"/> and <paramref name="to"/> where
        /// <paramref name="distance"/> is less than <paramref name="clearance"/>, sampled every
        /// <paramref name="step"/> metres: each run of close samples becomes one span, widened by
        /// one step at each end.</summary>
        public static List<Span> Where(double from, double to, double step, Func<double, double> distance, double clearance = Clearance) {
            List<Span> spans = new List<Span>();
            if (distance == null || !(to >= from) || !(step > 0.0)) return spans;
            double open = double.NaN, spanned = double.NaN;
            int steps = (int)Math.Ceiling((to - from) / step);
            for (int i = 0; i <= steps; i++) {
                double position = Math.Min(to, from + i * step);
                double gap = distance(position);
                if (!double.IsNaN(gap) && gap < clearance) {
                    if (double.IsNaN(open)) open = position;
                    spanned = position;
                } else if (!double.IsNaN(open)) {
                    spans.Add(new Span { Low = open - step, High = spanned + step });
                    open = double.NaN;
                }
            }
            if (!double.IsNaN(open)) spans.Add(new Span { Low = open - step, High = spanned + step });
            return spans;
        }

        public override string ToString() {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<int, List<Span>> entry in spans) {
                foreach (Span span in entry.Value) {
                    parts.Add(entry.Key.ToString(CultureInfo.InvariantCulture) + "@" + Math.Round(span.Low, 1).ToString(CultureInfo.InvariantCulture) + "–" + Math.Round(span.High, 1).ToString(CultureInfo.InvariantCulture));
                }
            }
            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }
    }

    /// <summary>The arithmetic of a track-connection junction-speed zone: the band a train is held
    /// to a speed on, the speed a dispatcher may give one, and the braking asked of a train that
    /// arrives too fast.</summary>
    public static class JunctionSpeedZones {
        /// <summary>The bounds of a zone's speed, in km/h.</summary>
        public const double MinimumKph = 5.0, MaximumKph = 160.0;

        /// <summary>The furthest beyond either end of its connection, in metres, a zone may lie.</summary>
        public const double AroundMetres = 100.0;

        /// <summary>The shortest length a zone may have along its track, the way a train takes the
        /// connection: a zero-length or backwards one is refused.</summary>
        public const double MinimumLengthMetres = 1.0;

        /// <summary>How far the required braking may exceed the planned braking before the braking
        /// level is raised above normal.</summary>
        public const double NormalUpToPlanFraction = 1.25;

        /// <summary>Kilometres per hour in one mile per hour.</summary>
        public const double KphPerMph = 1.609344;

        /// <summary>How far ahead of a zone, in metres, a train's approach is reported.</summary>
        public const double ApproachReportMetres = 600.0;

        /// <summary>Whether a confirmed track connection carries a junction-speed zone.</summary>
        public static bool HasZone(TrackConnectionData c) {
            return c != null && c.SpeedZoneKph > 0.0;
        }

        /// <summary>The reason a zone cannot be confirmed as it stands, <c>null</c> when it can
        /// (which includes one that is not set at all). The boundaries are inclusive.</summary>
        public static string Refusal(TrackConnectionData c) {
            if (c == null || c.SpeedZoneKph == 0.0) return null;
            if (!TrackConnections.IsTrackChange(c)) return "A diamond crossing takes no train from one track to another, so it has no diverging speed zone.";
            if (!(c.SpeedZoneKph >= MinimumKph) || !(c.SpeedZoneKph <= MaximumKph)) return "A junction's speed limit is between " + MinimumKph.ToString("0", CultureInfo.InvariantCulture) + " and " + MaximumKph.ToString("0", CultureInfo.InvariantCulture) + " km/h.";
            if (!SpawnRules.IsFinite(c.SpeedZoneStart) || !SpawnRules.IsFinite(c.SpeedZoneEnd)) return "A junction speed zone's start and end are track positions.";
            double length = c.JoinPosition >= c.LeavePosition ? c.SpeedZoneEnd - c.SpeedZoneStart : c.SpeedZoneStart - c.SpeedZoneEnd;
            if (!(length >= MinimumLengthMetres)) return "A junction speed zone's start comes before its end, the way a train takes the connection.";
            double low = TrackConnections.Low(c) - AroundMetres, high = TrackConnections.High(c) + AroundMetres;
            if (c.SpeedZoneStart < low || c.SpeedZoneStart > high || c.SpeedZoneEnd < low || c.SpeedZoneEnd > high) return "A junction speed zone lies along its connection, no more than " + AroundMetres.ToString("0", CultureInfo.InvariantCulture) + " m beyond either of its ends (" + TrackConnections.Metres(TrackConnections.Low(c)) + "–" + TrackConnections.Metres(TrackConnections.High(c)) + ").";
            return null;
        }

        /// <summary>The band a confirmed connection's enabled, valid zone covers. <c>false</c> when
        /// the connection carries none.</summary>
        public static bool TryGetWindow(TrackConnectionData c, out JunctionSpeedWindow window) {
            window = default(JunctionSpeedWindow);
            if (!HasZone(c) || !c.SpeedZoneEnabled || Refusal(c) != null) return false;
            window = new JunctionSpeedWindow {
                ConnectionId = c.Id, ZoneId = c.SpeedZoneId ?? string.Empty, Name = TrackConnections.NameOf(c),
                Kph = c.SpeedZoneKph, Low = Math.Min(c.SpeedZoneStart, c.SpeedZoneEnd), High = Math.Max(c.SpeedZoneStart, c.SpeedZoneEnd), JunctionLow = TrackConnections.Low(c), JunctionHigh = TrackConnections.High(c)
            };
            return true;
        }

        /// <summary>Every junction-speed zone whose connection a train's path crosses, in path
        /// order.</summary>
        public static List<JunctionSpeedWindow> OnPath(RailPath path, IEnumerable<TrackConnectionData> connections) {
            List<JunctionSpeedWindow> windows = new List<JunctionSpeedWindow>();
            if (path == null || path.IsEmpty || connections == null) return windows;
            foreach (RailPath.Crossing crossing in path.Crossings) {
                JunctionSpeedWindow window;
                if (TryGetWindow(TrackConnections.Find(connections, crossing.ConnectionId), out window)) windows.Add(window);
            }
            return windows;
        }

        /// <summary>Whether a train's footprint, between <paramref name="front"/> and
        /// <paramref name="rear"/>, has reached any of a zone's band.</summary>
        public static bool Holds(JunctionSpeedWindow zone, double front, double rear) {
            double low = Math.Min(front, rear), high = Math.Max(front, rear);
            return high >= zone.Low && low < zone.High;
        }

        /// <summary>Whether a train's footprint has got clear of a zone in its direction of
        /// travel, so the limit is lifted.</summary>
        public static bool Cleared(JunctionSpeedWindow zone, double front, double rear, bool reverse) {
            return reverse ? Math.Max(front, rear) < zone.Low : Math.Min(front, rear) >= zone.High;
        }

        /// <summary>The distance, in metres, from a train's leading end to where it reaches a zone
        /// in its direction of travel.</summary>
        public static double ToEntry(JunctionSpeedWindow zone, double front, double rear, bool reverse) {
            return reverse ? Math.Min(front, rear) - zone.High : zone.Low - Math.Max(front, rear);
        }

        /// <summary>The braking a train needs to meet a zone's limit: normal while the required
        /// braking is within <see cref="NormalUpToPlanFraction"/> of the planned braking, then full
        /// service, emergency, or stopping short when even emergency braking is not enough.</summary>
        public static JunctionBrakingLevel Level(double required, double plan, double service, double emergency) {
            if (double.IsNaN(required) || !(required > NormalUpToPlanFraction * plan)) return JunctionBrakingLevel.Normal;
            double slack = 1.05 * service;
            if (required <= slack) return JunctionBrakingLevel.FullService;
            if (required <= Math.Max(emergency, slack)) return JunctionBrakingLevel.Emergency;
            return JunctionBrakingLevel.StopShort;
        }

        /// <summary>The state a driver is shown for a braking level; at the normal level,
        /// <see cref="JunctionSpeedState.Braking"/> when the train is braking and
        /// <see cref="JunctionSpeedState.Approaching"/> when it is not.</summary>
        public static JunctionSpeedState StateOf(JunctionBrakingLevel level, bool braking) {
            switch (level) {
                case JunctionBrakingLevel.FullService: return JunctionSpeedState.FullService;
                case JunctionBrakingLevel.Emergency: return JunctionSpeedState.Emergency;
                case JunctionBrakingLevel.StopShort: return JunctionSpeedState.StoppingShort;
                default: return braking ? JunctionSpeedState.Braking : JunctionSpeedState.Approaching;
            }
        }

        /// <summary>A speed in km/h as miles per hour.</summary>
        public static double Mph(double kph) {
            return kph / KphPerMph;
        }

        /// <summary>A speed in both units together, for text a driver is read (<c>80 km/h (50 mph)</c>).</summary>
        public static string Speed(double kph) {
            return Math.Round(kph).ToString("0", CultureInfo.InvariantCulture) + " km/h (" + Math.Round(Mph(kph)).ToString("0", CultureInfo.InvariantCulture) + " mph)";
        }

        /// <summary>Text for a train stopped before (<paramref name="before"/> set) or within a zone
        /// it was too fast to enter, by zone name.</summary>
        public static string StoppedText(string name, double kph, bool before) {
            return (before ? "Stopped before " : "Stopped in ") + name + ": too fast to enter at " + Speed(kph) + ".";
        }

        /// <summary>Text a driver is told for a zone's state; <c>null</c> for a state with nothing
        /// to say.</summary>
        public static string Detail(JunctionSpeedState state, string name, double kph, double clearsAt) {
            switch (state) {
                case JunctionSpeedState.Braking: return "Slowing to the junction speed of " + Speed(kph) + " for " + name + ".";
                case JunctionSpeedState.FullService: return "Slowing to the junction speed of " + Speed(kph) + " for " + name + " at the full service brake: the zone was given too close for its planned braking.";
                case JunctionSpeedState.Emergency: return "Slowing to the junction speed of " + Speed(kph) + " for " + name + " on the emergency brake: the service brake could not meet it.";
                case JunctionSpeedState.StoppingShort: return "Stopping before " + name + ": too fast to enter at " + Speed(kph) + ".";
                case JunctionSpeedState.Inside: return "Junction speed " + Speed(kph) + " through " + name + (SpawnRules.IsFinite(clearsAt) ? " until its rear clears " + TrackConnections.Metres(clearsAt) : string.Empty) + ".";
                default: return null;
            }
        }
    }
}
