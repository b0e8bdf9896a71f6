/*
 * Numeric helpers for double sequences. They map values piecewise-linearly through anchor points
 * held as a SortedDictionary of x to y, or the reverse way by swapping keys and values. They also
 * find sign changes, smooth repeatedly with binomial weights over 3, 5 or 7 samples, scale to unit
 * length and score cosine similarity. The anchor mappings continue past the last anchor with slope
 * 1 through it, and they fall back to the origin when no anchor lies at or below a point. Array
 * inputs are never written to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces.Utility
{
    public static class Points
    {
        /// <summary>
        /// lerp x by using the nearest points below and above x in anchors
        /// </summary>
        public static double Lerp(double x, SortedDictionary<double, double> anchors, bool extraporate = true)
        {
            // A null or empty map returns x unchanged. key1 is the largest key at or below x and
            // key2 the smallest key above it; each falls back to 0 when none exists, and a missing
            // key reads as value 0.
            if (anchors == null || anchors.Count() == 0) return x;

            var key1 = anchors.LastOrDefault(item => item.Key <= x).Key;
            // Without extrapolation, an x below every anchor is returned unchanged unless 0 itself
            // is an anchor.
            if ((key1 == 0) && (!anchors.ContainsKey(0)) && (!extraporate))
            {
                return x;
            }

            double a = anchors.ContainsKey(key1) ? anchors[key1] : 0;
            var key2 = anchors.FirstOrDefault(item => item.Key > x).Key;
            double b = anchors.ContainsKey(key2) ? anchors[key2] : 0;

            // With anchors {10:20, 20:30}, x = 15 gives 20 + 10·5/10 = 25. With extrapolation, x =
            // 5 is interpolated from the origin to (10, 20), giving 10, while a negative x fails
            // this test and is returned unchanged.
            if ((key1 != key2) && (key1 <= x) && (x <= key2))
            {
                return a + ((b - a) * (x - key1) / (key2 - key1));
            }

            // Past the last anchor key2 is 0, and the line continues with slope 1 through the last
            // anchor: x = 25 gives 25 + 30 - 20 = 35. Without extrapolation x is returned
            // unchanged.
            if ((extraporate) && (key2 == 0))
            {
                if ((key1!=0))
                {
                    // y = x + a - x1
                    return x + a - key1;
                }
            }

            return x;
        }

        /// <summary>
        /// find a x in a line that is assumed to go through anchors and y=input
        /// </summary>
        public static double Lerp_Inv(double x, SortedDictionary<double, double> anchors, bool extraporate = true)
        {
            // Applies the same mapping with keys and values swapped, so with {10:20, 20:30} the
            // input 25 yields 15. If two anchors share a value, x is returned unchanged.
            if (anchors == null || anchors.Count() == 0) return x;

            anchors = InvertSortedDictionary(anchors);
            if (anchors == null) return x;
            var key1 = anchors.LastOrDefault(item => item.Key <= x).Key;
            if ((key1 == 0) && (!anchors.ContainsKey(0)) && (!extraporate))
            {
                return x;
            }

            double a = anchors.ContainsKey(key1) ? anchors[key1] : 0;
            var key2 = anchors.FirstOrDefault(item => item.Key > x).Key;
            double b = anchors.ContainsKey(key2) ? anchors[key2] : 0;

            if ((key1 != key2) && (key1 <= x) && (x <= key2))
            {
                return a + ((b - a) * (x - key1) / (key2 - key1));
            }

            if ((extraporate) && (key2 == 0))
            {
                if ((key1 != 0))
                {
                    // y = x + a - x1
                    return x + a - key1;
                }
            }

            return x;
        }

        public static double[] Lerp(double[] input, SortedDictionary<double, double> anchors)
        {
            // Walks the anchors and the input once, with p only moving forward, so the input must
            // be ascending. Once an input lies below the start of the current segment, it and
            // every later one take the tail formula. Empty anchors leave b at the origin and copy
            // the input.
            double[] result = new double[input.Count()];
            int p = 0;
            var anchorsx = anchors.ToList();

            // Starting both ends at the origin makes the first segment run from (0,0) to the first
            // anchor.
            KeyValuePair<double, double> a = new KeyValuePair<double, double>(0, 0);
            KeyValuePair<double, double> b = new KeyValuePair<double, double>(0, 0);

            for (int index = 0; index < anchorsx.Count(); index++)
            {
                a = b;
                b = anchorsx[index];

                // Keys in a SortedDictionary are unique, so equal keys only occur when the first
                // anchor is at 0; skipping it avoids a zero-width segment and division by zero.
                if (b.Key == a.Key) continue;


                while ((p != result.Count()) && (a.Key <= input[p]) && (input[p] < b.Key))
                {
                    result[p] = a.Value + ((b.Value - a.Value) * (input[p] - a.Key) / (b.Key - a.Key));
                    p++;
                    if (p == result.Count()) return result;
                }
            }

            // Inputs not placed in any segment are shifted by the last anchor's offset, as in the
            // scalar extrapolation: with last anchor 20:30 the input 25 becomes 35.
            for (; p != result.Count(); p++)
            {
                result[p] = input[p] + b.Value - b.Key;
            }

            return result;
        }

        /// <summary>
        /// find a x in a line that is assumed to go through anchors and y=input
        /// </summary>
        public static double[] Lerp_Inv(double[] input, SortedDictionary<double, double> anchors)
        {
            // Same sweep over the swapped map, so the input must be ascending; unlike the scalar
            // version, repeated anchor values yield null instead of the input.
            double[] result = new double[input.Count()];
            int p = 0;

            var anchorsReverse = InvertSortedDictionary(anchors);
            if (anchorsReverse == null) return null;

            var anchorsx = anchorsReverse.ToArray();

            KeyValuePair<double, double> a = new KeyValuePair<double, double>(0, 0);
            KeyValuePair<double, double> b = new KeyValuePair<double, double>(0, 0);

            for (int index = 0; index < anchorsx.Count(); index++)
            {
                a = b;
                b = anchorsx[index];

                if (b.Key == a.Key) continue;


                while ((p != result.Count()) && (a.Key <= input[p]) && (input[p] < b.Key))
                {
                    result[p] = a.Value + ((b.Value - a.Value) * (input[p] - a.Key) / (b.Key - a.Key));
                    p++;
                    if (p == result.Count()) return result;
                }
            }

            for (; p != result.Count(); p++)
            {
                result[p] = input[p] + b.Value - b.Key;
            }

            return result;
        }

        /// <summary>
        /// swaps keys(x) and values(y)
        /// </summary>
        private static SortedDictionary<double, double> InvertSortedDictionary(SortedDictionary<double, double> input)
        {
            // Repeated values would become duplicate keys, which ToDictionary rejects with an
            // exception, so null is returned first; the new map is ordered by the former values.
            if (input.Values.Distinct().Count() != input.Count()) return null;
            return new SortedDictionary<double, double>(input.ToDictionary(item => item.Value, item => item.Key));
        }

        /// <summary>
        /// Returns each index p where that sample and the one before have strictly opposite signs,
        /// so a zero never counts: {1, -2, 0, 3, -1} gives {1, 4}. Null, empty or single-sample
        /// input, or input with no such pair, returns null rather than an empty array.
        /// </summary>
        public static int[] CrossingZeroIndex(double[] input)
        {
            if (input == null || input.Length == 0) return null;
            int length = input.Length;
            List<int> result = new List<int>();
            for (int p = 1; p < length; p++)
            {
                if ((input[p - 1] * input[p]) < 0)
                {
                    result.Add(p);
                }
            }

            if (result.Count() > 0) return result.ToArray();
            else return null;
        }

        /// <summary>
        /// Each pass applies weights 1/4, 1/2, 1/4 to the previous pass's values, with the end
        /// samples standing in for their missing neighbours: one pass turns {0, 4, 0} into {1, 2,
        /// 1}. Zero repeats return a copy, and fewer than 3 samples return null.
        /// </summary>
        public static double[] GaussianSmooth3(double[] input, int repeats)
        {
            if (input.Length < 3) return null;
            double[] result = new double[input.Length];
            var raw = input.ToArray();
            for (int i = 0; i < repeats; i++)
            {
                result[0] = 0.75 * raw[0] + 0.25 * raw[1];
                result[raw.Length - 1] = 0.25 * raw[raw.Length - 2] + 0.75 * raw[raw.Length - 1];

                for (int p = 1; p < raw.Length - 1; p++)
                {
                    result[p] = 0.25 * (raw[p - 1] + raw[p + 1]) + 0.5 * raw[p];
                }

                result.CopyTo(raw, 0);
            }
            return raw;
        }



        /// <summary>
        /// Same scheme with weights 1, 4, 6, 4, 1 over 16. The first two and last two samples fold
        /// the weights of positions beyond the ends onto the end sample, giving 0.6875 = (1 + 4 +
        /// 6)/16 for the first.
        /// </summary>
        public static double[] GaussianSmooth5(double[] input, int repeats)
        {
            if (input.Length < 5) return null;
            double[] result = new double[input.Length];
            var raw = input.ToArray();
            for (int i = 0; i < repeats; i++)
            {
                result[0] = (0.6875) * raw[0] + (0.25) * raw[1] + (0.0625) * raw[2];
                result[1] = (0.3125) * raw[0] + (0.375) * raw[1] + (0.25) * raw[2] + (0.0625) * raw[3];
                result[raw.Length - 2] = (0.3125) * raw[raw.Length - 1] + (0.375) * raw[raw.Length - 2] + (0.25) * raw[raw.Length - 3] + (0.0625) * raw[raw.Length - 4];
                result[raw.Length - 1] = (0.6875) * raw[raw.Length - 1] + (0.25) * raw[raw.Length - 2] + (0.0625) * raw[raw.Length - 3];

                for (int p = 2; p < raw.Length - 2; p++)
                {
                    result[p] = (0.0625) * (raw[p - 2] + raw[p + 2]) + (0.25) * (raw[p - 1] + raw[p + 1]) + (0.375) * raw[p];
                }

                result.CopyTo(raw, 0);
            }
            return raw;
        }

        /// <summary>
        /// Weights 1, 6, 15, 20, 15, 6, 1 over 64, applied repeats times. The three samples at each
        /// end repeat the end sample for positions beyond it, and fewer than 7 samples return null.
        /// </summary>
        public static double[] GaussianSmooth7(double[] input, int repeats)
        {
            if (input.Length < 7) return null;
            double[] result = new double[input.Length];
            var raw = input.ToArray();
            for (int i = 0; i < repeats; i++)
            {
                result[0] = (raw[0] + raw[3] + 6 * (raw[0] + raw[2]) + 15 * (raw[0] + raw[1]) + 20 * raw[0]) / 64;
                result[1] = (raw[0] + raw[4] + 6 * (raw[0] + raw[3]) + 15 * (raw[0] + raw[2]) + 20 * raw[1]) / 64;
                result[2] = (raw[0] + raw[5] + 6 * (raw[0] + raw[4]) + 15 * (raw[1] + raw[3]) + 20 * raw[2]) / 64;

                result[raw.Length - 3] = (raw[raw.Length - 6] + raw[raw.Length - 1] + 6 * (raw[raw.Length - 5] + raw[raw.Length - 1]) + 15 * (raw[raw.Length - 4] + raw[raw.Length - 2]) + 20 * raw[raw.Length - 3]) / 64;
                result[raw.Length - 2] = (raw[raw.Length - 5] + raw[raw.Length - 1] + 6 * (raw[raw.Length - 4] + raw[raw.Length - 1]) + 15 * (raw[raw.Length - 3] + raw[raw.Length - 1]) + 20 * raw[raw.Length - 2]) / 64;
                result[raw.Length - 1] = (raw[raw.Length - 4] + raw[raw.Length - 1] + 6 * (raw[raw.Length - 3] + raw[raw.Length - 1]) + 15 * (raw[raw.Length - 2] + raw[raw.Length - 1]) + 20 * raw[raw.Length - 1]) / 64;

                for (int p = 3; p < raw.Length - 3; p++)
                {
                    result[p] = (raw[p - 3] + raw[p + 3] + 6 * (raw[p - 2] + raw[p + 2]) + 15 * (raw[p - 1] + raw[p + 1]) + 20 * raw[p]) / 64;
                }

                result.CopyTo(raw, 0);
            }
            return raw;
        }

        /// <summary>
        /// Scales to unit Euclidean length, so {3, 4} becomes {0.6, 0.8}; an all-zero or empty
        /// input returns null.
        /// </summary>
        public static double[] Normalize(double[] input)
        {
            var sumofsquares = input.Select(item => item * item).Sum();
            if (sumofsquares != 0) return input.Select(item => item / Math.Sqrt(sumofsquares)).ToArray();
            return null;
        }

        /// <summary>
        /// Scores each input against the template over their common prefix only, so extra samples
        /// in either are ignored: template {1, 0} and input {1, 1, 5} give 1/√2 ≈ 0.707. A null
        /// input scores 0, and a prefix that is all zeros on either side, an empty input included,
        /// gives NaN. A null or empty template or input list returns null.
        /// </summary>
        public static List<double> CosineSimilarities(List<double> template, List<List<double>> inputs)
        {
            if (template == null || template.Count() == 0 || inputs == null || inputs.Count() == 0) return null;
            var similarities = new List<double>();
            foreach (var item in inputs)
            {
                if (item == null)
                {
                    similarities.Add(0);
                    continue;
                }
                int length = item.Count() < template.Count() ? item.Count() : template.Count();

                double mul = 0;
                for (int i = 0; i < length; i++)
                {
                    mul += item[i] * template[i];
                }
                double templateNorm = Math.Sqrt(template.Take(length).Select(x => x * x).Sum());
                double inputNorm = Math.Sqrt(item.Take(length).Select(x => x * x).Sum());
                double cosineSimilarity = mul / (templateNorm * inputNorm);
                similarities.Add(cosineSimilarity);
            }
            return similarities;
        }

        /// <summary>
        /// Squares the same cosine score, so opposite and matching shapes both score 1, and 0.707
        /// becomes 0.5.
        /// </summary>
        public static List<double> TextSimilarities(List<double> template, List<List<double>> inputs)
        {
            if (template == null || template.Count() == 0 || inputs == null || inputs.Count() == 0) return null;
            var similarities = new List<double>();
            foreach (var item in inputs)
            {
                if (item == null)
                {
                    similarities.Add(0);
                    continue;
                }

                int length = item.Count() < template.Count() ? item.Count() : template.Count();

                double mul = 0;
                for (int i = 0; i < length; i++)
                {
                    mul += item[i] * template[i];
                }
                double templateNorm = Math.Sqrt(template.Take(length).Select(x => x * x).Sum());
                double inputNorm = Math.Sqrt(item.Take(length).Select(x => x * x).Sum());
                double cosineSimilarity = mul / (templateNorm * inputNorm);
                similarities.Add(cosineSimilarity * cosineSimilarity);
            }
            return similarities;
        }
    }
}
