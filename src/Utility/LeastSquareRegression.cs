/*
 * Fits a straight line y = a·x + b by weighted least squares, each point weighted by 1/inv_weight.
 * The weights come from the caller or are built from x, y, their squares or ones, according to the
 * weighting mode. GetYtoXFunc runs the same fit and returns its inverse, mapping a y back to an x.
 */
using System;
using System.Linq;

namespace Traces.Utility
{
    public static class LeastSquareRegression
    {
        /// <summary>
        /// Returns false, with a and b left at 0, in three cases: the lengths differ, a zero
        /// appears in x or y under a mode built from them or in a weight, or the determinant is
        /// zero (empty input included).
        /// </summary>
        public static bool LinearFit(double[] x, double[] y, out double a, out double b, LSRWeighting weighting, double[] inv_weight = null)
        {
            a = 0; b = 0;
            if ((x.Length != y.Length) || ((inv_weight != null) && (inv_weight.Length != x.Length))) return false;

            if ((weighting == LSRWeighting.X) || (weighting == LSRWeighting.XX))
                if (x.Any(n => n == 0)) return false;

            if ((weighting == LSRWeighting.Y) || (weighting == LSRWeighting.YY))
                if (y.Any(n => n == 0)) return false;

            if (inv_weight == null)
            {
                switch (weighting)
                {
                    case LSRWeighting.nothing:
                        inv_weight = Enumerable.Repeat(1.0, x.Length).ToArray();
                        break;
                    case LSRWeighting.X:
                        inv_weight = x;
                        break;
                    case LSRWeighting.Y:
                        inv_weight = y;
                        break;
                    case LSRWeighting.XX:
                        inv_weight = x.Select(n => n * n).ToArray();
                        break;
                    case LSRWeighting.YY:
                        inv_weight = y.Select(n => n * n).ToArray();
                        break;
                    default:
                        inv_weight = Enumerable.Repeat(1.0, x.Length).ToArray();
                        break;
                }
            }
            else
            {
                // The zero checks on x or y above still apply when explicit weights are given.
                if (inv_weight.Any(n => n == 0)) return false;
            }

            double sumx = 0;
            double sumy = 0;
            double sum1 = 0;
            double sumXY = 0;
            double sumXX = 0;
            double det;
            for (int i = 0; i < x.Length; i++)
            {
                sumx += x[i] / inv_weight[i];
                sumy += y[i] / inv_weight[i];
                sum1 += 1 / inv_weight[i];
                sumXY += x[i] * y[i] / inv_weight[i];
                sumXX += x[i] * x[i] / inv_weight[i];
            }

            det = (sum1 * sumXX) - (sumx * sumx);
            // All x equal, or a single point, leaves no line to fit.
            if (det == 0) return false;
            // Cramer's rule on the weighted normal equations. Unweighted points (0,1), (1,3),
            // (2,5) give sum1 3, sumx 3, sumy 9, sumXY 13, sumXX 5 and det 6, so a = 2 and b = 1.
            a = ((sum1 * sumXY) - (sumx * sumy)) / det;
            b = ((sumXX * sumy) - (sumx * sumXY)) / det;

            return true;
        }

        /// <summary>
        /// find a function x(y) from datapoints (x,y)
        /// </summary>
        public static Func<double, double> GetYtoXFunc(double[] x, double[] y, out double a, out double b, LSRWeighting weighting, double[] inv_weight = null)
        {
            a = 0; b = 0;

            // Out parameters cannot be captured by a lambda, so the fit goes through locals that
            // the returned function closes over.
            double _a = a; double _b = b;

            bool success = LinearFit(x, y, out _a, out _b, weighting, inv_weight);
            a = _a; b = _b;

            if (!success)
            {
                return null;
            }

            // A zero slope has no inverse, so null is returned while a and b still report the fit;
            // with a = 2 and b = 1 the function maps 7 to 3.
            if (a != 0)
            {
                Func<double, double> function = (num) => (num - _b) / _a;
                return function;
            }

            return null;
        }



    }
}
