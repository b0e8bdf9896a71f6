/*
 * Half-widths for matching Q1, Q3 and CE, defaulting to 0.2, 0.2 and 1; the setters turn negative
 * and NaN values into 0, and CE is printed with one decimal.
 */
namespace Traces
{
    public class TransitionTolerance
    {
        private double _Q1 = 0.2;
        private double _Q3 = 0.2;
        private double _CE = 1;

        public TransitionTolerance() { }

        public double Q1 { get { return _Q1; } set { _Q1 = value > 0 ? value : 0; } }
        public double Q3 { get { return _Q3; } set { _Q3 = value > 0 ? value : 0; } }
        public double CE { get { return _CE; } set { _CE = value > 0 ? value : 0; } }
        public string ToleranceString => $"Q1±{Q1}, Q3±{Q3}, CE±{CE.ToString("F1")}";
    }
}
