/*
 * Fits a straight line through (concentration, area) pairs and exposes it as two conversion
 * delegates. AddCalibrationPoints appends the accepted points and refits over every point held so
 * far, using the chosen weighting. ClearCalibrationPoints empties the list and nulls both
 * delegates, so callers must null-check them before converting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Traces.Utility;

namespace Traces
{
    // calibration curve
    public class CalibrationCurve
    {


        List<Tuple<double, double>> Points;   // x - concentration, y - area

        public Func<double, double> AreaToConc;     // calculate Concentration from Area
        public Func<double, double> ConcToArea;     // calculate Area from Concentration
        public LSRWeighting Weighting;              // least square regeression weighting method

        double slope;           // calibration curve slope
        double intercept;       // calibration curve intercept

        public CalibrationCurve(LSRWeighting weighting = LSRWeighting.X)
        {
            Points = new List<Tuple<double, double>>();
            Weighting = weighting;
        }

        public bool AddCalibrationPoints(List<Tuple<double, double>> points)
        {
            int added = 0;
            foreach (var item in points)
            {
                // Pairs with a zero in either coordinate are dropped. If none survive, no refit
                // runs and the method returns false.
                if ((item.Item1 != 0) && (item.Item2 != 0))
                {
                    Points.Add(item);
                    added++;
                }
            }

            // Update runs only when at least one point was kept, because && short-circuits.
            return ((added > 0) && Update());
        }

        public void ClearCalibrationPoints()
        {
            Points.Clear();
            AreaToConc = null;
            ConcToArea = null;
        }

        bool Update()
        {
            // Concentration is x and area is y, so the fit reads area = slope * conc + intercept.
            bool success = LeastSquareRegression.LinearFit(Points.Select(item => item.Item1).ToArray(), Points.Select(item => item.Item2).ToArray(), out slope, out intercept, Weighting);
            if (success)
            {
                // A zero slope cannot be inverted, so only the area-to-concentration delegate is
                // nulled. For example, with slope 2 and intercept 1, area 7 gives (7 - 1) / 2 = 3.
                // Both lambdas read the slope and intercept fields at call time.
                if (slope != 0)
                    AreaToConc = (num) => (num - intercept) / slope;
                else
                    AreaToConc = null;
                ConcToArea = (num) => slope * num + intercept;
            }

            return success;
        }
    }
}
