/*
 * Computes the population standard deviation: the square root of the mean squared distance from
 * the mean, dividing by n rather than n-1. An empty sequence gives 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces.Utility
{
    public static class Stats
    {
        public static double Stdev(IEnumerable<double> values)
        {
            if (values.Count() == 0) return 0;
            var mean = values.Average();
            var sumOfSquares = values.Aggregate(0.0, (x, next) =>
            {
                 x += (mean - next)*(mean - next); return x;
            });
            var stdev = Math.Sqrt(sumOfSquares / values.Count());
            return stdev;
        }
    }
}
