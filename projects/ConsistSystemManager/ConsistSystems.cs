/*
 * Holds the shared base for train consist systems. Subclasses supply their name, division, fleets
 * and consist labels, and can reuse ConstructFleets to split a run of car numbers into fleets of a
 * fixed size with typed cars. Initialize opens a ConsistsManager window.
 */
using ConsistSystemManager.Forms;
using ConsistSystemManager.Models;
using GalriRo.Models;
using System;
using System.Collections.Generic;

namespace ConsistSystemManager
{
    public abstract class ConsistSystem
    {
        public abstract TrainType Name { get; set; }
        public abstract DivisionType Division { get; set; }
        public abstract TrainSet ActiveSet { get; set; }
        public abstract List<Fleet> Fleets { get; set; }
        public abstract List<string> Consists { get; set; }

        public abstract List<Fleet> GetFleets();
        public abstract List<string> GetConsists();

        public virtual void BuildActiveSet()
        {
        }

        public virtual void Initialize()
        {
            ConsistsManager consistsManager = new ConsistsManager();
            consistsManager.Show();
        }

        /// <summary>
        /// Visits each car number from startingCarNumber to endingCarNumber, inclusive. (i -
        /// startingCarNumber % groupSize) % groupSize is the car's position in its fleet. Position
        /// 0 opens a new fleet, both ends are type A and the middle cars are type B. For example,
        /// with groupSize 5 over 8001–8010, 8001 % 5 is 1, so 8001 has position 0 and 8005 has
        /// position 4. That gives A B B B A twice.
        /// </summary>
        public virtual List<Fleet> ConstructFleets(int groupSize, int startingCarNumber, int endingCarNumber)
        {
            List<Fleet> fleets = new List<Fleet>();
            // Starts at -1 so the first car raises it to 0, which keeps each fleet's ID equal to
            // its index for the fleets[fleetID] lookups.
            int fleetID = -1;

            for (int i = startingCarNumber; i <= endingCarNumber; i++)
            {
                if ((i - (startingCarNumber % groupSize)) % groupSize == 0)
                {
                    fleetID++;
                    fleets.Add(new Fleet { ID = fleetID });
                    fleets[fleetID].Cars.Add(new Car { Type = "A", Number = $"{i}" });
                }
                else if ((i - (startingCarNumber % groupSize)) % groupSize == groupSize - 1)
                {
                    fleets[fleetID].Cars.Add(new Car { Type = "A", Number = $"{i}" });
                }
                else
                {
                    fleets[fleetID].Cars.Add(new Car { Type = "B", Number = $"{i}" });
                }
            }
            return fleets;
        }

        /// <summary>
        /// Groups cars the same way, but the car at position 1 of each fleet becomes type C. It is
        /// numbered startingCompCarNumber + fleetID instead of i, so fleet 0 gets
        /// startingCompCarNumber and fleet 1 gets the next number.
        /// </summary>
        public virtual List<Fleet> ConstructFleets(int groupSize, int startingCarNumber, int endingCarNumber, int startingCompCarNumber)
        {
            List<Fleet> fleets = new List<Fleet>();
            int fleetID = -1;

            for (int i = startingCarNumber; i <= endingCarNumber; i++)
            {
                if ((i - (startingCarNumber % groupSize)) % groupSize == 0)
                {
                    fleetID++;
                    fleets.Add(new Fleet { ID = fleetID });
                    fleets[fleetID].Cars.Add(new Car { Type = "A", Number = $"{i}" });
                }
                else if ((i - (startingCarNumber % groupSize)) % groupSize == groupSize - 1)
                {
                    fleets[fleetID].Cars.Add(new Car { Type = "A", Number = $"{i}" });
                }
                else if ((i - (startingCarNumber % groupSize)) % groupSize == 1)
                {
                    fleets[fleetID].Cars.Add(new Car { Type = "C", Number = $"{startingCompCarNumber + fleetID}" });
                }
                else
                {
                    fleets[fleetID].Cars.Add(new Car { Type = "B", Number = $"{i}" });
                }
            }
            return fleets;
        }
    }
}
