/*
 * Holds a minimum and maximum intensity with their span and midpoint; for example, 10 and 30 give
 * range 20 and average 20.
 */
namespace Traces
{
    public class IntensityRange
    {
        public double min;
        public double max;

        public double range
        {
            get
            {
                return (max - min);
            }
        }

        public double average
        {
            get
            {
                return (min + max) / 2.0;
            }
        }
    }
}
