/*
 * Models a station by name, terminal type, service type and two numeric positions; ToString
 * returns the name, so the name is what shows when the object is rendered as text.
 */
namespace GalriRo.Models
{
    public class Station
    {
        public string Name { get; set; } = string.Empty;
        public TerminalType TerminalType { get; set; } 
        public ServiceType ServiceType { get; set; }
        public double Location { get; set; }
        public double AbsoluteLocation { get; set; }
        public override string ToString()
        {
            return Name;
        }
    }
}
