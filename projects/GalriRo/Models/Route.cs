/*
 * Declares a Route model with no fields or properties; its constructor does nothing.
 */
namespace GalriRo.Models
{
    public class Route
    {
        public Route()
        {

        }
    }
}
