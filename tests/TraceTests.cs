/*
 * Checks trace processing and the numeric helpers with xUnit facts, each fact pinning concrete
 * numeric results. Some facts build small traces with the local Trace helper; others load files
 * through the shared TestFiles helpers. The only shared state is the read-only transition A, so
 * the facts are independent of one another. Inside the first fact the steps depend on their order:
 * the length and smoothing checks rely on Combine having appended two samples and on each
 * smoothing call changing Intensity in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Traces.Utility;
using Xunit;
using static Traces.Tests.TestFiles;

namespace Traces.Tests
{
    /// <summary>
    /// Jobs 15, 20 and 23: trace processing, averaged and differentiated files, numeric helpers.
    /// </summary>
    public class TraceTests
    {
        /// <summary>
        /// Passes the same array as Intensity and OriginalIntensity, so tests can see whether an
        /// operation replaces Intensity or writes through the shared array; the sample count comes
        /// from time, and intensity is assumed to have the same length.
        /// </summary>
        static TraceData Trace(double[] time, double[] intensity)
        {
            return new TraceData(time.Length) { Time = time, Intensity = intensity, OriginalIntensity = intensity };
        }

        static readonly Transition A = new Transition(200.1, 100.1, Polarity.Positive);

        [Fact]
        public async Task Job20_integration_smoothing_shape_similarity_and_selection()
        {
            var t0 = new Transition(200, 100, Polarity.Positive);
            // The second trace sits exactly 0.25 from t0 in the first mass and the third is far
            // away; the selection checks below rely on those distances.
            var file = await Load("s1", (t0, Peak(3, 1000)), (new Transition(200.25, 100, Polarity.Positive), Peak(5, 500)), (new Transition(300, 150, Polarity.Positive), Peak(6, 100)));
            var trace = file.Traces[0];

            // The four results are area, height, area above the minimum, and minimum; for this
            // peak the minimum is the value at a window edge, 0.5 from the apex with width 0.2.
            var result = trace.Integrate(2.5, 3.5);
            Assert.Equal(1000, result[1], 6);
            Assert.Equal(1000 * Math.Exp(-Math.Pow(0.5 / 0.2, 2) / 2), result[3], 6);
            Assert.Equal(result[0] - 60 * result[3], result[2], 6);
            // The expected area is the Gaussian area 1000 × 0.2 × √(2π), multiplied by 60; the
            // same factor appears in result[2], where the minimum is removed as 60 × width 1 ×
            // minimum.
            Assert.Equal(1000 * 0.2 * Math.Sqrt(2 * Math.PI) * 60, trace.TotalArea, 0);
            // A retention time anchor leaves TotalArea as it was. The anchors are cleared before
            // the height check so they cannot affect it.
            file.AddRetentionTimeAnchor(null, 2.0, 9.0);
            Assert.Equal(1000 * 0.2 * Math.Sqrt(2 * Math.PI) * 60, trace.TotalArea, 0);
            file.ClearRetentionTimeAnchors();
            Assert.Equal(1000, trace.TraceData.Height(2.5, 3.5), 6);

            // Gives four samples from 2.6 in steps of (3.4 − 2.6) / 4 = 0.2; the end point is not
            // sampled, and each value has the baseline of 100 subtracted.
            var shape = trace.Shape(2.6, 3.4, 100, 4);
            Assert.Equal(new[] { 2.6, 2.8, 3.0, 3.2 }.Select(t => 1000 * Math.Exp(-Math.Pow((t - 3) / 0.2, 2) / 2) - 100).ToArray(), shape.ToArray(), new Close(1e-6));
            Assert.Equal(1.0, trace.SimilarityTo(trace, 2, 4, 20), 9);
            Assert.Equal(1.0, TraceData.Similarity(trace.TraceData, trace.TraceData, 2, 4).Value, 9);
            // A null partner gives a similarity of 0 instead of throwing.
            Assert.Equal(0, trace.SimilarityTo(null, 2, 4, 20));

            Assert.Equal(new List<int> { 0 }, file.SelectTraces(t0));
            // A tolerance of 0.25 still admits the trace exactly 0.25 away, so the bound is
            // inclusive; 0.125 drops it.
            Assert.Equal(new List<int> { 0, 1 }, file.SelectTracesWithTolerance(t0, new TransitionTolerance { Q1 = 0.25 }));
            Assert.Equal(new List<int> { 0 }, file.SelectTracesWithTolerance(t0, new TransitionTolerance { Q1 = 0.125 }));
            // 200.125 is 0.125 from both 200 and 200.25, so both tied traces come back.
            Assert.Equal(new List<int> { 0, 1 }, file.FindClosestTraces(new Transition(200.125, 100, Polarity.Positive)));
            Assert.Equal(new List<int> { 2 }, file.FindClosestTraces(new Transition(300, 150, Polarity.Positive)));

            var range = trace.IntensityRange(new TimeWindow { start = 2.5, end = 3.5 });
            Assert.Equal(1000, range.max, 6);
            Assert.Equal(1000, trace.IntensityRange().max, 6);
            Assert.Equal(1000, trace.OriginalIntensityRange().max, 6);

            // These samples lie after the loaded trace ends. A combined length of 103 means the
            // loaded trace had 101 samples.
            var other = new SingleTrace(t0, Trace(new[] { 10.1, 10.2 }, new[] { 7.0, 9.0 }), file);
            Assert.True(trace.Combine(other));
            Assert.Equal(103, trace.Length);
            Assert.Equal(trace.Intensity, trace.OriginalIntensity);
            // Trace 1 has a different transition, so Combine refuses it.
            Assert.False(trace.Combine(file.Traces[1]));

            trace.TraceData.Smooth(3);
            // A width of 3 is a centred moving average: sample 30 becomes the mean of samples 29,
            // 30 and 31, with the apex of 1000 in the middle.
            Assert.Equal((Peak(3, 1000)[29] + 1000 + Peak(3, 1000)[31]) / 3, trace.Intensity[30], 9);
            var before = (double[])trace.Intensity.Clone();
            // An even width leaves the data exactly as it was.
            trace.TraceData.Smooth(4);
            Assert.Equal(before, trace.Intensity);
            trace.TraceData.SmoothByTimeWindow(0.2, 1);
            trace.TraceData.GaussianSmoothByTimeWindow(0.2, 1);
            Assert.True(trace.Intensity[30] < before[30]);
        }

        [Fact]
        public void Integrate_takes_a_sample_on_the_window_edge_into_height_and_minimum()
        {
            var trace = Trace(new double[] { 0, 1, 2, 3, 4 }, new double[] { 0, 10, 50, 10, 0 });
            // Trapezoids over 1..3 give (10+50)/2 + (50+10)/2 = 60, × 60 = 3600. The minimum is
            // 10, so 3600 − 60 × 2 × 10 = 2400.
            Assert.Equal(new double[] { 3600, 50, 2400, 10 }, trace.Integrate(1, 3));
            // A zero-width window gives four zeros.
            Assert.Equal(new double[4], trace.Integrate(2, 2));
            // The window is wider than the data. The area covers every trapezoid, 70 × 60 = 4200,
            // and 1800 equals 4200 − 60 × 4 × 10.
            Assert.Equal(new double[] { 4200, 50, 1800, 10 }, trace.Integrate(-1, 5), new Close(1e-9));
        }

        [Fact]
        public void Subtract_interpolates_the_second_trace_and_keeps_data_outside_its_window()
        {
            var flat = Trace(new[] { 0.25, 0.5, 0.75 }, new double[] { 10, 10, 10 });
            var ramp = Trace(new double[] { 0, 1 }, new double[] { 0, 4 });
            // The ramp is interpolated to 1, 2 and 3 at the flat trace's times. Factor 5 makes the
            // results 5, 0 and −5; with false the negative value is clamped to 0, and with true it
            // is kept.
            Assert.Equal(new double[] { 9, 8, 7 }, TraceData.Subtract(flat, ramp, 1, false), new Close(1e-12));
            Assert.Equal(new double[] { 5, 0, 0 }, TraceData.Subtract(flat, ramp, 5, false), new Close(1e-12));
            Assert.Equal(new double[] { 5, 0, -5 }, TraceData.Subtract(flat, ramp, 5, true), new Close(1e-12));

            var late = Trace(new double[] { 5, 6 }, new double[] { 1, 1 });
            // A window of 5..6 holds none of flat's times, so the static form gives null and the
            // instance form leaves the data alone.
            Assert.Null(TraceData.Subtract(flat, late, 1, false, 5, 6));
            flat.Subtract(late, 1, 5, 6);
            Assert.Equal(new double[] { 10, 10, 10 }, flat.Intensity);
            flat.Subtract(ramp, 1);
            Assert.Equal(new double[] { 9, 8, 7 }, flat.Intensity, new Close(1e-12));
            // Rewinding restores the 10s although Intensity and OriginalIntensity started as one
            // array, so Subtract must have replaced Intensity rather than writing into it.
            flat.RewindToOriginal();
            Assert.Equal(new double[] { 10, 10, 10 }, flat.Intensity);
        }

        [Fact]
        public void Regions_peaks_cleanup_and_blend()
        {
            var time = Enumerable.Range(0, 11).Select(i => (double)i).ToArray();
            var trace = Trace(time, new double[] { 0, 0, 5, 9, 5, 0, 0, 0, 8, 8, 0 });
            // Samples above 4 are at indices 2–4 and 8–9. A margin of 1 gives 1..5 and 7..10, with
            // the end clamped to the last time. A margin of 2 gives 0..6 and 6..11, clamped to 10;
            // these touch and merge into 0..10.
            var regions = trace.FindRegionsAboveIntensityThreshold(4, 1);
            Assert.Equal(new[] { new KeyValuePair<double, double>(1, 5), new KeyValuePair<double, double>(7, 10) }, regions);
            Assert.Equal(new[] { new KeyValuePair<double, double>(0, 10) }, trace.FindRegionsAboveIntensityThreshold(4, 2));

            Assert.Equal(3, TraceData.FindIndexOfHighestPeak(time, trace.Intensity, 3, 4, 1.5, 0));
            Assert.Equal(3, TraceData.FindIndexOfNearestPeak(time, trace.Intensity, 3, 4, 1.5, 0));
            // A rising series has no peak, so the result is −1.
            Assert.Equal(-1, TraceData.FindIndexOfNearestPeak(time, time, 3, 4, 1.5, 0));
            Assert.Equal(new[] { 3.0, 5.0 }, TraceData.FindPeaks(time, trace.Intensity, 3, 4, 1.5, 0));
            Assert.Equal(-1, TraceData.FindIndexOfHighestPeak(time, trace.Intensity, 3, 4, 0, 0));
            Assert.Equal(2, TraceData.FindIndexOfNearestItem(time, 2.4, ""));
            // 2.5 is halfway between 2 and 3, and the tie goes to the later index.
            Assert.Equal(3, TraceData.FindIndexOfNearestItem(time, 2.5, ""));
            Assert.Equal(2, TraceData.FindIndexOfItemOrNearestLeadingItem(time, 2.9));
            // Times above the last sample give −1.
            Assert.Equal(-1, TraceData.FindIndexOfItemOrNearestLeadingItem(time, 10.5));

            var file = new DataFile();
            var single = new SingleTrace(A, trace, file);
            // 3.5 lies between 9 and 5, so interpolation gives 7; the out-of-range call with false
            // gives −1.
            Assert.Equal(7, TraceData.GetIntensity(single, 3.5, true));
            Assert.Equal(-1, TraceData.GetIntensity(single, 11, false));

            // Repeated times are spread apart in steps of 1e-7, and the cleaned trace keeps
            // Intensity and OriginalIntensity as one array.
            var cleaned = TraceData.Cleanup(Trace(new double[] { 1, 1, 1, 2 }, new double[] { 3, 3, 3, 4 }), false);
            Assert.Equal(new[] { 1, 1 + 1e-7, 1 + 2e-7, 2 }, cleaned.Time, new Close(1e-12));
            Assert.Same(cleaned.Intensity, cleaned.OriginalIntensity);
            // With compaction, the middle sample of a run of three equal intensities (time 3) is
            // dropped.
            var compact = TraceData.Cleanup(Trace(new double[] { 1, 2, 3, 4, 5 }, new double[] { 1, 5, 5, 5, 2 }), true);
            Assert.Equal(new double[] { 1, 2, 4, 5 }, compact.Time);

            var blended = trace.Blend(Trace(new double[] { 0, 0.5 }, new double[] { 4, 6 }), Trace(new double[] { 0.5, 2 }, new double[] { 2, 8 }));
            Assert.Equal(new double[] { 0, 0.5, 2 }, blended.Time);
            // At the shared time 0.5 the value 4 is the mean of 6 and 2.
            Assert.Equal(new double[] { 4, 4, 8 }, blended.Intensity);
            Assert.Same(blended.Intensity, blended.OriginalIntensity);
        }

        [Fact]
        public void Ranges_default_to_the_whole_trace()
        {
            var file = new DataFile();
            var trace = new SingleTrace(A, Trace(new double[] { 0, 1, 2 }, new double[] { 3, 9, 1 }), file);
            Assert.Equal(9, trace.IntensityRange().max);
            Assert.Equal(1, trace.OriginalIntensityRange().min);
            // Only the sample at time 0 falls in 0..0.4, so both minimum and maximum are 3.
            var window = trace.TraceData.IntensityRange(new TimeWindow { start = 0, end = 0.4 });
            Assert.Equal(3, window.min);
            Assert.Equal(3, window.max);
        }

        [Fact]
        public void Average_takes_every_trace_at_each_time()
        {
            var average = TraceData.Average(new List<TraceData>
            {
                Trace(new double[] { 1, 2 }, new double[] { 10, 20 }),
                Trace(new double[] { 0, 2 }, new double[] { 6, 40 }),
            });
            Assert.Equal(new double[] { 0, 1, 2 }, average.Time);
            // Times are the union 0, 1, 2. A trace lacking an exact time is left out of the mean
            // rather than interpolated: (20+40)/2 = 30 at time 2.
            Assert.Equal(new double[] { 6, 10, 30 }, average.Intensity);
            Assert.Same(average.Intensity, average.OriginalIntensity);
        }

        [Fact]
        public async Task Job15_averaged_and_differentiated_data_files()
        {
            var analyzer = new Analyzer2();
            analyzer.AddDataFile(await Load("s1", (A, Time.Select(t => 2 * t).ToArray())));
            analyzer.AddDataFile(await Load("s2", (A, Time.Select(t => 4 * t + 1).ToArray())));

            var averaged = analyzer.GetAveragedDataFile();
            Assert.Equal("Averaged", averaged.SampleName);
            var trace = averaged.Traces.Single();
            Assert.Same(averaged, trace.Owner);
            Assert.Equal(A, trace.Transition);
            Assert.Equal(Time, trace.Time);
            // The mean of 2t and 4t + 1 is 3t + 0.5.
            Assert.Equal(Time.Select(t => 3 * t + 0.5).ToArray(), trace.Intensity, new Close(1e-9));
            // The averaged file is returned without being added to the analyzer's list.
            Assert.DoesNotContain(averaged, analyzer.DataFiles);

            var difs = analyzer.GetDifferentiatedDataFile(analyzer.DataFiles[1], 2);
            Assert.Equal(new[] { "s2_Dif(1)", "s2_Dif(2)" }, difs.Select(df => df.SampleName).ToArray());
            // The first derivative of 4t + 1 is 4 and the second is 0. Asking for order 0 returns
            // an empty list.
            Assert.All(difs[0].Traces.Single().Intensity, value => Assert.Equal(4, value, 9));
            Assert.All(difs[1].Traces.Single().Intensity, value => Assert.Equal(0, value, 9));
            Assert.Same(difs[0], difs[0].Traces[0].Owner);
            Assert.Equal(difs[0].Traces[0].Intensity, difs[0].Traces[0].OriginalIntensity);
            Assert.Empty(analyzer.GetDifferentiatedDataFile(analyzer.DataFiles[1], 0));
        }

        [Fact]
        public void Job23_ranges_statistics_interpolation_kernels_similarity_and_regression()
        {
            KeyValuePair<double, double> R(double s, double e) => new KeyValuePair<double, double>(s, e);
            // Overlapping and touching ranges (1,2), (1,3) and (3,5) merge into (1,5) regardless
            // of input order.
            Assert.Equal(new[] { R(1, 5), R(6, 7) }, Ranges.Merge(new[] { R(3, 5), R(1, 3), R(6, 7), R(1, 2) }));
            // A gap of exactly 2 is filled, a gap of 2.1 is not. With a width of 4, the range
            // (10,11) widens around its centre 10.5 to 8.5..12.5.
            Assert.Equal(new[] { R(0, 9) }, Ranges.FillGap(new[] { R(0, 5), R(7, 9) }, 2, 0));
            Assert.Equal(new[] { R(0, 5), R(7.1, 9) }, Ranges.FillGap(new[] { R(0, 5), R(7.1, 9) }, 2, 0));
            Assert.Equal(new[] { R(8.5, 12.5) }, Ranges.FillGap(new[] { R(10, 11) }, 0, 4));
            // Dividing by n gives 1 for {2, 4}. An empty input gives 0.
            Assert.Equal(1, Stats.Stdev(new double[] { 2, 4 }));
            Assert.Equal(0, Stats.Stdev(new double[0]));

            var anchors = new SortedDictionary<double, double> { { 1, 10 }, { 3, 30 } };
            Assert.Equal(20, Points.Lerp(2, anchors));
            // Beyond the last anchor the value moves by the input's distance: 30 + (5 − 3) = 32.
            // Null anchors return the input unchanged.
            Assert.Equal(32, Points.Lerp(5, anchors));
            Assert.Equal(7, Points.Lerp(7, null));
            Assert.Equal(2, Points.Lerp_Inv(20, anchors));
            Assert.Equal(new double[] { 5, 20, 32 }, Points.Lerp(new double[] { 0.5, 2, 5 }, anchors));
            Assert.Equal(new double[] { 0.5, 2, 5 }, Points.Lerp_Inv(new double[] { 5, 20, 32 }, anchors));
            // Anchors with equal values cannot be inverted, so the result is null.
            Assert.Null(Points.Lerp_Inv(new double[] { 1 }, new SortedDictionary<double, double> { { 1, 5 }, { 2, 5 } }));
            Assert.Equal(new[] { 1, 2 }, Points.CrossingZeroIndex(new double[] { 2, -1, 3 }));
            Assert.Null(Points.CrossingZeroIndex(new double[] { 1, 0, -1 }));
            // The sigma-1 kernel weights are 1/4, 1/2 and 1/4. The 5- and 7-point kernels keep an
            // impulse's sum and a constant's value.
            Assert.Equal(new[] { 0.25, 0.5, 0.25 }, Points.GaussianSmooth3(new double[] { 0, 1, 0 }, 1));
            Assert.Equal(1.0, Points.GaussianSmooth5(new double[] { 0, 0, 1, 0, 0 }, 1).Sum(), 12);
            Assert.Equal(Enumerable.Repeat(5.0, 7), Points.GaussianSmooth7(Enumerable.Repeat(5.0, 7).ToArray(), 2), new Close(1e-12));
            Assert.Equal(new[] { 0.6, 0.8 }, Points.Normalize(new double[] { 3, 4 }), new Close(1e-12));
            Assert.Null(Points.Normalize(new double[] { 0, 0 }));
            // Only the first two elements of the longer list take part: (1,0)·(1,1) / √2 = 1/√2.
            Assert.Equal(1 / Math.Sqrt(2), Points.CosineSimilarities(new List<double> { 1, 0 }, new List<List<double>> { new List<double> { 1, 1, 5 } })[0], 12);
            Assert.Equal(0.5, Points.TextSimilarities(new List<double> { 1, 0 }, new List<List<double>> { new List<double> { 1, 1 } })[0], 12);

            // The points (1,3) and (2,5) give slope 2 and intercept 1. X weighting with x = 0, a
            // zero weight, unequal lengths and equal x values all return false.
            Assert.True(LeastSquareRegression.LinearFit(new double[] { 1, 2 }, new double[] { 3, 5 }, out double a, out double b, LSRWeighting.nothing));
            Assert.Equal(2, a, 12);
            Assert.Equal(1, b, 12);
            Assert.False(LeastSquareRegression.LinearFit(new double[] { 0, 2 }, new double[] { 3, 5 }, out a, out b, LSRWeighting.X));
            Assert.False(LeastSquareRegression.LinearFit(new double[] { 1, 2 }, new double[] { 3, 5 }, out a, out b, LSRWeighting.nothing, new double[] { 1, 0 }));
            Assert.False(LeastSquareRegression.LinearFit(new double[] { 1, 2 }, new double[] { 3 }, out a, out b, LSRWeighting.nothing));
            Assert.False(LeastSquareRegression.LinearFit(new double[] { 2, 2 }, new double[] { 3, 5 }, out a, out b, LSRWeighting.nothing));
            Assert.Equal(0, a);
            // On the exact line y = 2x + 1, the inverse of 7 is 3. A flat y gives null.
            Assert.Equal(3, LeastSquareRegression.GetYtoXFunc(new double[] { 1, 2, 4 }, new double[] { 3, 5, 9 }, out a, out b, LSRWeighting.XX)(7), 9);
            Assert.Null(LeastSquareRegression.GetYtoXFunc(new double[] { 1, 2 }, new double[] { 3, 3 }, out a, out b, LSRWeighting.nothing));
        }

        /// <summary>Compares doubles within an absolute tolerance.</summary>
        internal class Close : IEqualityComparer<double>
        {
            readonly double tolerance;
            public Close(double tolerance) { this.tolerance = tolerance; }
            public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;
            /// <summary>
            /// Every value hashes the same, because tolerance equality is not transitive and
            /// distinct hashes could separate values that compare equal.
            /// </summary>
            public int GetHashCode(double obj) => 0;
        }
    }
}
