/*
 * Groups cars under an ID, and its text form spans the first and last car numbers: cars 7211 to
 * 7215 give "7211-7215", and a null or empty list gives "Fleet 3 (No cars)" for ID 3.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConsistSystemManager.Models
{
    public class Fleet
    {
		public int ID { get; set; }

		public List<Car> Cars { get; set; } = new List<Car>();


		public override string ToString()
		{
			if (Cars is null || Cars.Count == 0) { return $"Fleet {ID} (No cars)"; }
            string first = Cars.First().Number;
            string last = Cars.Last().Number;

			return $"{first}-{last}";
		}
    }
}
