/*
 * Works out the stretch of track a train would occupy at a station stop and checks whether that
 * stretch is free of other trains. LandingFront gives the front position, either from the train's
 * stop or from the station's default position. TryGetFootprint subtracts the consist length to get
 * the rear. IsStopClear passes that rear-to-front span to the route's IsSpanFree.
 */
using System;
using OpenBveApi.Trains;

namespace RouteManager2.SignalManager {

	public static class StationJumpClearance {

		public static bool TryGetFootprint(CurrentRoute route, int stationIndex, AbstractTrain train, double consistLength, out double rear, out double front) {
			rear = double.NaN;
			front = LandingFront(route, stationIndex, train, consistLength);
			if (double.IsNaN(front)) return false;
			// Math.Abs keeps rear behind front even for a negative length: front 500 with length
			// -120 gives rear 380.
			rear = front - Math.Abs(consistLength);
			return true;
		}

		public static double LandingFront(CurrentRoute route, int stationIndex, AbstractTrain train, double consistLength) {
			if (route?.Stations == null || (object)train == null || stationIndex < 0 || stationIndex >= route.Stations.Length) {
				return double.NaN;
			}

			var station = route.Stations[stationIndex];
			if ((object)station == null) return double.NaN;

			if (station.Stops == null || station.Stops.Length == 0) {
				// With no stops defined, the front is set one consist length past the default
				// position, so the rear lands exactly on it.
				return station.DefaultTrackPosition + Math.Abs(consistLength);
			}

			var stop = station.GetStopIndex(train);
			// An unmatched stop yields NaN, which makes TryGetFootprint fail and IsStopClear
			// report the stop as clear.
			if (stop < 0 || stop >= station.Stops.Length) return double.NaN;

			return station.Stops[stop].TrackPosition;
		}

		/// <summary>
		/// True when the stop terminus is free. Trivially true when the
		/// position cannot be determined.
		/// </summary>
		public static bool IsStopClear(CurrentRoute route, int stationIndex, AbstractTrain train, double consistLength, AbstractTrain exempt, out AbstractTrain occupant) {
			occupant = null;
			double rear, front;
			if (!TryGetFootprint(route, stationIndex, train, consistLength, out rear, out front)) {
				return true;
			}

			return route.IsSpanFree(rear, front, train, exempt, out occupant);
		}
	}
}
