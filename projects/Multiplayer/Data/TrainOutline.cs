using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
    /// <summary>
    /// A train's outline — which of its cars are counted as bodies, and how long the consist is.
    /// </summary>
    /// <remarks>
    /// Cars no longer than <see cref="ShortestBody"/> are not counted, as long as at least one
    /// car in the consist is longer; a consist of only short cars counts them all.
    /// </remarks>
    public static class TrainOutline
    {
        /// <summary>
        /// The longest a car may be and still not be counted as a body.
        /// </summary>
        public const double ShortestBody = 5;

        /// <summary>
        /// How many cars a consist counts: those longer than <see cref="ShortestBody"/>, or all
        /// of them when none is.
        /// </summary>
        public static int CountCars(IEnumerable<double> carLengths)
        {
            if (carLengths == null)
            {
                return 0;
            }
            // Lengths 20, 3, 20 count 2. Lengths 3, 4 also count 2, since none is over 5. An empty
            // list counts 0.
            int all = 0, odd = 0;
            foreach (double length in carLengths)
            {
                all++;
                if (length > ShortestBody)
                {
                    odd++;
                }
            }
            return odd > 0 ? odd : all;
        }

        /// <summary>
        /// Which cars of a consist are counted: every one longer than
        /// <see cref="ShortestBody"/>, or all of them when none is.
        /// </summary>
        public static bool[] NumberedCars(IList<double> carLengths)
        {
            if (carLengths == null)
            {
                return null;
            }

            bool any = false;
            foreach (double length in carLengths)
            {
                if (length > ShortestBody)
                {
                    any = true;
                }
            }

            bool[] numbered = new bool[carLengths.Count];
            for (int i = 0; i < numbered.Length; i++)
            {
                // The same rule as CountCars, per car: with no long car, every entry is true.
                numbered[i] = !any || carLengths[i] > ShortestBody;
            }
            return numbered;
        }

        /// <summary>
        /// Measures a consist's extent from its car centres and lengths, and writes the car
        /// count, consist length, front overhang and average car length onto the train's datum.
        /// </summary>
        /// <remarks>
        /// The car count only counts cars longer than <see cref="ShortestBody"/> (when there are
        /// any), while the consist length spans every car.
        /// </remarks>
        public static void Measure(
                TrainData data,
                IList<double> carCentres,
                IList<double> carLengths)
        {
            if (data == null)
            {
                return;
            }

            // Cleared first, so any early return leaves zeros rather than values from an earlier
            // call.
            data.ConsistLength = 0;
            data.FrontOverhang = 0;
            data.CarLength = 0;

            // Only pairs present in both lists are used; extra entries in the longer list are
            // ignored.
            int counted = carCentres == null || carLengths == null
                ? 0
                : Math.Min(carCentres.Count, carLengths.Count);

            int bodies = 0;
            double bodyLength = 0;
            double total = 0;
            for (int i = 0; i < counted; i++)
            {
                total += carLengths[i];
                if (carLengths[i] > ShortestBody)
                {
                    bodies++;
                    bodyLength += carLengths[i];
                }
            }
            // Written before the position check, so the car count is set even when the extent
            // cannot be measured.
            data.NumberOfCars = bodies > 0 ? bodies : counted;

            // Without a position there is no leading edge to measure from: those fields
            // stay zero, and the reader falls back to its estimate.
            if (counted == 0 || !SpawnRules.IsFinite(data.Position))
            {
                return;
            }

            double front = double.NegativeInfinity;
            double rear = double.PositiveInfinity;
            for (int i = 0; i < counted; i++)
            {
                double centre = carCentres[i], length = carLengths[i];
                if (!SpawnRules.IsFinite(centre) || !SpawnRules.IsFinite(length) || length < 0)
                {
                    // One bad car abandons the whole measurement, leaving the extent fields at
                    // zero.
                    return;
                }
                front = Math.Max(front, centre + 0.5 * length);
                rear = Math.Min(rear, centre - 0.5 * length);
            }

            // Averaged over bodies only when there are any: lengths 10 and 20 give 15, and lengths
            // 3 and 4 give 3.5.
            double carLength = bodies > 0 ? bodyLength / bodies : total / counted;
            if (!(front > rear) || !(carLength > 0))
            {
                return;
            }

            // With position 48, centres 45 and 25, and lengths 10 and 20: front is 50 and rear 15,
            // giving a 35 m consist and a 2 m overhang.
            data.ConsistLength = front - rear;
            // The overhang is how far the front end lies past Position, never negative.
            data.FrontOverhang = Math.Max(0, front - data.Position);
            data.CarLength = carLength;
        }
    }
}
