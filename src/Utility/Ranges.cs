/*
 * Merges and widens numeric intervals given as key/value pairs of start and end. Merge sorts the
 * intervals and joins those that overlap or touch. FillGap merges the input, widens each interval
 * narrower than minwidth through MinWidthUpdate, and then also joins intervals separated by no
 * more than gap. Results come back sorted by start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces.Utility
{
    public static class Ranges
    {
        // list of KVP(start, end)
        public static List<KeyValuePair<double, double>> Merge(IEnumerable<KeyValuePair<double,double>> input)
        {
            List<KeyValuePair<double, double>> results = new List<KeyValuePair<double, double>>();
            if (input == null || input.Count() == 0) return results;

            // get only distntic values
            // sort by start(ascending) and end(ascending)
            var sortedInput = input.OrderBy(item => item.Value).ThenBy(item => item.Key).GroupBy(x => x.Value).Select(g => g.First())
                .OrderBy(item => item.Key).ThenBy(item => item.Value).GroupBy(x => x.Key).Select(g => g.Last());

            // sortedInput keeps, for each end, the pair with the smallest start, and then, for
            // each start, the pair with the largest end, ordered by start. For example, (1,5),
            // (3,5) and (1,4) reduce to (1,5).
            double startOfsequence = sortedInput.First().Key;
            double endOfSequence = sortedInput.First().Value;
            foreach (var i in sortedInput)
            {
                // A pair starting past the current end closes the run. Equal values join, so (1,3)
                // and (3,6) merge into (1,6).
                if (endOfSequence < i.Key)
                {
                    results.Add(new KeyValuePair<double, double>(startOfsequence, endOfSequence));
                    startOfsequence = i.Key;
                    endOfSequence = i.Value;
                }
                else if (endOfSequence < i.Value)
                    endOfSequence = i.Value;
            }
            var lastSequence = new KeyValuePair<double, double>(startOfsequence, endOfSequence);
            if(!results.Contains(lastSequence))
                results.Add(lastSequence);

            return results;
        }

        private static List<KeyValuePair<double, double>> MinWidthUpdate(IEnumerable<KeyValuePair<double, double>> input, double minwidth)
        {
            List<KeyValuePair<double, double>> results = new List<KeyValuePair<double, double>>();
            if (input == null || input.Count() == 0) return results;

            foreach (var i in input)
            {
                double s = i.Key;
                double e = i.Value;
                double center = (s + e) / 2;
                // An interval narrower than minwidth is recentred to exactly that width, clamped
                // at 0. With minwidth 4, (1,2) becomes (0,4) rather than (-0.5,3.5).
                if (e - s < minwidth)
                {
                    s = center - minwidth / 2;
                    if (s < 0) s = 0;
                    e = s + minwidth;

                }
                results.Add(new KeyValuePair<double, double>(s, e));
            }

            // merge
            results = Merge(results);

            return results;
        } 

        public static List<KeyValuePair<double, double>> FillGap(IEnumerable<KeyValuePair<double, double>> input, double gap, double minwidth)
        {
            List<KeyValuePair<double, double>> results = new List<KeyValuePair<double, double>>();
            if (input == null || input.Count() == 0) return results;

            // merge input
            var mergedInput = Merge(input);

            // extend each small regions only
            var updatedInput = MinWidthUpdate(mergedInput, minwidth);

            double startOfsequence = updatedInput.First().Key;
            double endOfSequence = updatedInput.First().Value;
            foreach (var i in updatedInput)
            {
                // Intervals whose separation is at most gap are joined. With gap 2, (0,4) and
                // (6,9) become (0,9), because 4+2 is not below 6.
                if (endOfSequence + gap < i.Key)
                {
                    results.Add(new KeyValuePair<double, double>(startOfsequence, endOfSequence));
                    startOfsequence = i.Key;
                    endOfSequence = i.Value;
                }
                else if (endOfSequence < i.Value)
                {
                    endOfSequence = i.Value;
                }
            }
            var lastSequence = new KeyValuePair<double, double>(startOfsequence, endOfSequence);
            if (!results.Contains(lastSequence))
                results.Add(lastSequence);

            return results;
        }
    }
}
