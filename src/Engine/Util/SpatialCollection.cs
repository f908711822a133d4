/*
 * Declares a class that holds no data and has an empty constructor.
 */
namespace Engine.Util
{
    public class SpatialCollection
    {
        public SpatialCollection() // constructor
        {
        }
    }
}
