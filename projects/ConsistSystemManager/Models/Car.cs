/*
 * Holds one railcar's type label, number and two integer ratings, and Fleet reads Number from its
 * first and last car.
 */
namespace ConsistSystemManager.Models
{
    public class Car
    {
        public string Type { get; set; }

        public string Number { get; set; }

        public int Cleanliness { get; set; }

        public int Performance { get; set; }
	}
}
