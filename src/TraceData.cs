/*
 * Holds a trace as parallel Time and Intensity arrays plus a saved OriginalIntensity, and supplies
 * static routines over arrays and traces: nearest-index binary searches, trapezoid integration,
 * window height, threshold regions, peak search, duplicate-time cleanup, subtraction, smoothing,
 * averaging and similarity. Instance methods such as Subtract and Smooth call the static versions
 * and replace Intensity with the returned array, and RewindToOriginal restores it from
 * OriginalIntensity. Most lookups go through FindIndexOfNearestItem or
 * FindIndexOfItemOrNearestLeadingItem, which assume Time ascends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Traces.Utility;

namespace Traces
{
    public class TraceData
    {
      
        private int _Length;
        /// <summary>
        /// Length, StartTime and EndTime all read Time, and the constructor does not assign it, so
        /// Time must be set before any of them is used.
        /// </summary>
        public  int Length { get { return Time.Length; } }
        public  double[] Time;
        public  double[] Intensity;
        private double[] _OriginalIntensity;
 
        /// <summary>
        /// Average, Blend and Cleanup set this to the very array they put in Intensity;
        /// RewindToOriginal reads it back.
        /// </summary>
        public double[] OriginalIntensity
        {
            set { _OriginalIntensity = value; }
            get { return _OriginalIntensity; }
        }

        /// <summary>
        /// Returns the Time array itself, with no change to its values.
        /// </summary>
        public IEnumerable<double> CorrectedTime
        {
            get { return Time; }
        }
 
        /// <summary>
        /// Time[0] and Last() both throw on an empty Time.
        /// </summary>
        public double StartTime { get { return Time[0]; } }
        public double EndTime { get { return Time.Last<double>(); } }
        /// <summary>
        /// Sets the length (n) of a chromatogram (time[n], intensity[n]).
        /// </summary>
        /// <param name="length">The number of time and intensity points.</param>
        public TraceData(int length)
        {
            _Length = length;
        }

        /// <summary>
        /// Assigns the OriginalIntensity array reference itself, not a copy.
        /// </summary>
        public void RewindToOriginal()
        {
            Intensity = OriginalIntensity;
        }

        /// <summary>
        /// With the default end of −1, subtraction runs to trace2's end; a start below trace2's
        /// first time is raised to it. Negative results are set to 0, because false is passed for
        /// allowNegativeIntensity.
        /// </summary>
        public void Subtract(TraceData tracedata, double factor, double startTime = -1, double endTime = -1)
        {

                // Windows that do not overlap give null, which leaves Intensity as it was.
                Intensity = Subtract(this, tracedata, factor, false, startTime, endTime) ?? Intensity;
        }
        
        /// <summary>
        /// Only odd sizes of 3 or more take effect; an even size, or 1 or less, leaves Intensity as
        /// it was.
        /// </summary>
        public void Smooth(int points)
        {
            if (points % 2 == 0 || points < 2) return;
            Intensity = Smooth(this, points);
            
        }
        
        public void SmoothByTimeWindow(double width, int repeats)
        {
            Intensity = SmoothByTimeWindow(this, width, repeats);
        }

        public void GaussianSmoothByTimeWindow(double width, int repeats)
        {
            Intensity = GaussianSmoothByTimeWindow(this, width, repeats);
        }

        /// <summary>
        /// Groups intensities by exact time value across all traces, so a time found in only some
        /// traces is averaged over those alone. Traces A with times {0,1} and intensities {2,4},
        /// and B with times {1,2} and intensities {6,8}, give times {0,1,2} and intensities
        /// {2,5,8}.
        /// </summary>
        public static TraceData Average(List<TraceData> traces)
        {
            var numOfTraces = traces.Count;

            Dictionary<double, List<double>> dic = new Dictionary<double, List<double>>();
            foreach (var trace in traces) {
                for (int i = 0; i < trace.Time.Length; i++) {
                    double t = trace.Time[i];
                    if (!dic.ContainsKey(t)) {
                        dic[t] = new List<double>();
                    }
                    dic[t].Add(trace.Intensity[i]);
                } //foreach time
            } //foreach trace

            // The times come back in ascending order, each with the mean of its intensities.
            var times = dic.Keys.OrderBy(t => t).ToArray();
            var trace0 = new TraceData(times.Length) { Time = times, Intensity = times.Select(t => dic[t].Average()).ToArray() };
            trace0.OriginalIntensity = trace0.Intensity;
            return trace0;
        }

        /// <summary>
        /// Uses only its two arguments, never this instance's data. Points are merged into a
        /// SortedDictionary, so the result ascends in time whatever order the inputs had.
        /// </summary>
        public TraceData Blend(TraceData trace1, TraceData trace2)
        {
            SortedDictionary<double, double> dic = new SortedDictionary<double, double>();
            List<double> time;
            List<double> intensity;
            try
            {
                int overlap = 0;
                for (int i = 0; i < trace1.Length; i++)
                {
                    // Add throws ArgumentException on a time repeated within trace1, and the catch
                    // below rethrows it to the caller.
                    dic.Add(trace1.Time[i], trace1.Intensity[i]);
                }
                for (int i = 0; i < trace2.Length; i++)
                {
                    if (!dic.ContainsKey(trace2.Time[i]))
                    {
                        dic.Add(trace2.Time[i], trace2.Intensity[i]);
                    }
                    else
                    {
                        // A trace2 time already in the map is replaced by the mean of the stored
                        // and new values, so 10 and 20 give 15.
                        dic[trace2.Time[i]] = (dic[trace2.Time[i]] + trace2.Intensity[i]) / 2.0;
                        overlap++;
                    }
                }
            }
            catch (ArgumentException)
            {
                throw;
            }

            var trace0 = new TraceData(dic.Count);
            // Keys and Values of the SortedDictionary enumerate in the same ascending order, so
            // the two arrays stay paired.
            time = new List<double>(dic.Keys);
            intensity = new List<double>(dic.Values);
            trace0.Time = time.ToArray();
            trace0.Intensity = intensity.ToArray();
            trace0.OriginalIntensity = trace0.Intensity;

            return trace0;
        }

        /// <summary>
        /// Returns the area as [0], the maximum height as [1], the area above the minimum height as [2],
        /// and the minimum height as [3].
        /// </summary>
        /// <param name="starttime">the start time of the analytical rnage</param>
        /// <param name="endtime">the end time of the analytical rnage</param>
        /// <returns>aray of the area, maximum height, area above the minimum height, and minimum height</returns> 
        public double[] Integrate(double starttime, double endtime)
        {
            if (starttime == endtime) return new double[4];


            // Clips the window to the data span, so both edge corrections below fall within the
            // array.
            starttime = starttime > Time.First<double>() ? starttime : Time.First<double>();
            endtime = endtime < Time.Last<double>() ? endtime : Time.Last<double>();

            // indexFloor is moved to the sample at or before starttime, and indexCeiling (below)
            // to the sample at or after endtime. The loop then covers whole intervals that contain
            // the window, and the parts outside it are trimmed off afterwards.
            int indexFloor = FindIndexOfNearestItem(Time, starttime, "starttime");
            if (Time[indexFloor] > starttime && indexFloor > 0)
                indexFloor--;
            int indexCeiling = FindIndexOfNearestItem(Time, endtime, "endtime");
            if (Time[indexCeiling] < endtime && indexCeiling < Time.Length - 1)
                indexCeiling++;


            double sum = 0;
            double maxAnt = 0;
            double minAnt = 0;
            // Trapezoid rule over each interval between the bracketing samples; samples (0, 0) and
            // (2, 4) add 2 × (0 + 4) / 2 = 4.
            for (int i = indexFloor; i < indexCeiling; i++)
            {
                var w = Time[i + 1] - Time[i];
                var h = (Intensity[i + 1] + Intensity[i]) / 2;
                sum += w * h;
            }
            // Max and min come only from samples strictly between the two bracketing indices. When
            // there are none, both stay 0 until the edge heights below.
            if (indexCeiling - indexFloor > 1)
            {
                double[] intensities = Intensity.Skip(indexFloor + 1).Take(indexCeiling - indexFloor - 1).ToArray();
                maxAnt = intensities.Max();
                minAnt = intensities.Min();
            }

            // Removes the slice from Time[indexFloor] to starttime. S is the trapezoid under the
            // straight line from (tf, If) to (tc, Ic), taken from tf to ts. With tf=0, tc=2, If=0,
            // Ic=4, ts=1, S = 4×1/2 − 4×1×1/2/2 = 1, and the interpolated start height newIs is 2.
            if (indexFloor < Time.Length - 1)
            {
                var ts = starttime;
                var tf = Time[indexFloor];
                if (ts >= tf)
                {
                    var tc = Time[indexFloor + 1];
                    var If = Intensity[indexFloor];
                    var Ic = Intensity[indexFloor + 1];
                    var S = (If + Ic) * (ts - tf) / 2 - (Ic - If) * (tc - ts) * (ts - tf) / (tc - tf) / 2;
                    sum -= S;
                    var newIs = If + (ts - tf) * (Ic - If) / (tc - tf);
                    maxAnt = maxAnt > newIs ? maxAnt : newIs;
                    // An edge height lowers the minimum only when it is positive and below the
                    // current minimum.
                    if (newIs > 0)
                        minAnt = minAnt < newIs ? minAnt : newIs;
                }
            }
            // Removes the slice from endtime to Time[indexCeiling]. With tf=0, tc=2, If=0, Ic=4,
            // te=1, S = (−1)(1)(−4)/2/2 + 1×4/2 = 3, which is the area under the line from height
            // 2 to 4, and newIc is 2.
            if (indexCeiling > 0)
            {
                var te = endtime;
                var tc = Time[indexCeiling];
                if (te <= tc)
                {
                    var tf = Time[indexCeiling - 1];
                    var If = Intensity[indexCeiling - 1];
                    var Ic = Intensity[indexCeiling];
                    var S = (te - tc) * (te - tf) * (If - Ic) / (tc - tf) / 2 + (tc - te) * (If + Ic) / 2;
                    sum -= S;
                    var newIc = If + (te - tf) * (Ic - If) / (tc - tf);
                    maxAnt = maxAnt > newIc ? maxAnt : newIc;
                    if (newIc > 0)
                        minAnt = minAnt < newIc ? minAnt : newIc;
                }
            }

            // Both areas carry a factor of 60. antarea also removes the rectangle of height minAnt
            // across the clipped window: sum 10, window 0 to 5 and minAnt 1 give area 600 and
            // antarea 600 − 5×1×60 = 300.
            var area = sum * 60;
            var antarea = area - (endtime - starttime) * minAnt * 60;
            return new double[] { area, maxAnt, antarea, minAnt };
        }

        /// <summary>
        /// Returns the highest intensity in the window. The largest sample inside the window is
        /// compared with heights interpolated at starttime and endtime when those fall between
        /// samples. Unlike Integrate, the bounds are not clipped to the data span.
        /// </summary>
        public double Height(double starttime, double endtime)
        {
            if (starttime == endtime) return 0;

            // indexFloor moves to the first sample at or after starttime, and indexCeiling to the
            // last at or before endtime, the reverse of Integrate. Fewer than two samples inside
            // the window returns 0.
            int indexFloor = FindIndexOfNearestItem(Time, starttime, "starttime");
            if (Time[indexFloor] < starttime)
                indexFloor++;

            int indexCeiling = FindIndexOfNearestItem(Time, endtime, "endtime");
            if (Time[indexCeiling] > endtime)
                indexCeiling--;
            if (indexFloor >= indexCeiling) return 0;
            var maxAnt = Intensity.Skip<double>(indexFloor).Take(indexCeiling - indexFloor + 1).Max();

            // Here tc is the earlier sample and tf the later one; Is is the height on the line
            // between them at starttime.
            if (indexFloor > 0)
            {
                var ts = starttime;
                var tf = Time[indexFloor];
                if (ts < tf)
                {
                    var tc = Time[indexFloor - 1];
                    var If = Intensity[indexFloor - 1];
                    var Ic = Intensity[indexFloor];
                    var Is = If + (ts - tc) * (Ic - If) / (tf - tc);
                    maxAnt = maxAnt > Is ? maxAnt : Is;
                }
            }
            // Same step for endtime: tc is the last sample inside the window, tf is the next one
            // out, and Ie is the height at endtime.
            if (indexCeiling < Time.Length - 1)
            {
                var te = endtime;
                var tc = Time[indexCeiling];
                if (te > tc)
                {
                    var tf = Time[indexCeiling + 1];
                    var If = Intensity[indexCeiling];
                    var Ic = Intensity[indexCeiling + 1];
                    var Ie = If + (te - tc) * (Ic - If) / (tf - tc);
                    maxAnt = maxAnt > Ie ? maxAnt : Ie;
                }
            }

            return maxAnt;
        }

        /// <summary>
        /// Finds the range of retention time satisfying intensity >= threshold.
        /// </summary>
        /// <returns>A list of KeyValuePairs (start, end)</returns>
        public List<KeyValuePair<double, double>> FindRegionsAboveIntensityThreshold(double threshold, double widthfactor)
        {
            // One pass tracks whether the current sample is at or above the threshold. A region
            // opens at the time of the sample just before a rising crossing and closes at the
            // first sample below the threshold. It is kept only if it spans at least two sample
            // steps. Kept regions grow on each side by (widthfactor − 1)/2 of their length and are
            // clipped to the trace: 2.0 to 4.0 with widthfactor 1.5 becomes 1.5 to 4.5.
            List<KeyValuePair<double, double>> ranges = new List<KeyValuePair<double, double>>();
            bool isAboveThreshold = Intensity[0] >= threshold;
            double rangeStart = Time[0];
            int index = 0; //index of the first asending point of threshold
            for (int i = 0; i < Intensity.Length; i++)
            {
                double inte = Intensity[i];
                // isAboveThreshold starts equal to the state of Intensity[0], so this branch only
                // runs for i ≥ 1 and i − 1 is a valid index.
                if (inte >= threshold && !isAboveThreshold)
                {
                    isAboveThreshold = true;
                    rangeStart = Time[i - 1]; // recorded as an asending point of threshold
                    index = i - 1;
                }
                else if (inte < threshold & isAboveThreshold)
                {
                    isAboveThreshold = false;
                    if (i - index >= 2)
                    {
                        var widen = (Time[i] - rangeStart) * (widthfactor - 1.0) * 0.5;
                        var start = rangeStart - widen;
                        var end = Time[i] + widen;
                        if (start < Time[0])
                            start = Time[0];
                        if (end > Time.Last<double>())
                            end = Time.Last<double>();
                        ranges.Add(new KeyValuePair<double, double>(start, end));
                    }
                }
            }
            // A region still open at the last sample runs to the trace end and is neither
            // length-checked nor widened. The whole list then goes through Ranges.Merge.
            if (isAboveThreshold)
                ranges.Add(new KeyValuePair<double, double>(rangeStart, Time.Last<double>()));

            ranges = Ranges.Merge(ranges);
            return ranges;
        }

        /// <summary>
        /// Binary search on an ascending array. It keeps both bounds in range and stops when they
        /// are adjacent or equal, then returns the closer one; a tie goes to the upper. An exact
        /// match returns at once. Keys below or above the array give 0 or the last index. For
        /// {0,1,2,3} and key 1.4, the bounds narrow to 1 and 2, and 1 is returned since 0.4 &lt;
        /// 0.6.
        /// </summary>
        public static int FindIndexOfNearestItem(double[] array, double key, string sender)
        {
            int lowerIndex = 0;
            int upperIndex = array.Length - 1;
            
            while(true)
            {
                int currentIndex = lowerIndex + (upperIndex - lowerIndex) / 2;
                if (lowerIndex == currentIndex)
                {
                    if (key - array[lowerIndex] < array[upperIndex] - key)
                    {

                        return lowerIndex;
                    }
                    return upperIndex;
                }

                if (array[currentIndex] == key)
                {

                    return currentIndex;
                }

                if (array[currentIndex] > key)

                    upperIndex = currentIndex; 
                else if (array[currentIndex] < key)

                    lowerIndex = currentIndex; 

            }

        }


        /// <summary>
        /// Returns −1 when key lies outside the first-to-last range. Otherwise it returns the last
        /// index whose value is at or below key. For {0,1,2,3}, key 2.5 ends with bounds 2 and 3
        /// and returns 2. Key 3 reaches the same bounds, and the check on array[upperIndex] returns
        /// 3.
        /// </summary>
        public static int FindIndexOfItemOrNearestLeadingItem(double[] array, double key)
        {
            if (array.First() > key ||
                array.Last() < key)
            {
                return -1;
            }
            int lowerIndex = 0;
            int upperIndex = array.Length - 1;

            while (true)
            {
                int currentIndex = lowerIndex + (upperIndex - lowerIndex) / 2;
                if (array[currentIndex] == key)
                {

                    return currentIndex;
                }

                if (lowerIndex == currentIndex)
                {

                    if (array[upperIndex] == key)
                    {

                        return upperIndex;
                    }
                    return lowerIndex;
                }

                if (array[currentIndex] > key)

                    upperIndex = currentIndex; 
                else if (array[currentIndex] < key)

                    lowerIndex = currentIndex; 

            }

        }

        /// <summary>
        /// Candidate peak times are in ascending order, so a binary search picks the one nearest
        /// center. That time is then searched for again in time to turn it into an index. Invalid
        /// input or no candidates gives −1.
        /// </summary>
        public static int FindIndexOfNearestPeak(double[] time, double[] intensity, double center, double width, double scanwindow,
            double heightratio)
        {
            if (time.Length ==0 || intensity.Length == 0 || time.Length != intensity.Length) return -1;
            if (scanwindow <= 0) return -1;
            var peaks = FindPeaks(time, intensity, center, width, scanwindow, heightratio);
            if (peaks.Length == 0) return -1;
            var nearestPeak = peaks[FindIndexOfNearestItem(peaks, center, "center")];
            return FindIndexOfNearestItem(time, nearestPeak, "thetime");

        }

        /// <summary>
        /// Picks the candidate with the largest intensity. OrderByDescending is stable, so among
        /// equal heights the earliest candidate wins.
        /// </summary>
        public static int FindIndexOfHighestPeak(double[] time, double[] intensity, double center, double width, double scanwindow, 
            double heightratio)
        {
            if (time.Length == 0 || intensity.Length == 0 || time.Length != intensity.Length) return -1;
            if (scanwindow <= 0) return -1;
            var peaks = FindIndexOfPeaks(time, intensity, center, width, scanwindow, heightratio);
            if (peaks.Count() == 0) return -1;
            var highestPeak = peaks.OrderByDescending(item => intensity[item]).First();

            return highestPeak;

        }

        /// <summary>
        /// This and FindIndexOfPeaks check the inputs and return null, not an empty array, for
        /// empty or unequal arrays or a scanwindow that is not positive.
        /// </summary>
        public static double[] FindPeaks(double[] time, double[] intensity, double center, double width, double scanwindow,
            double heightratio)
        {
            if (time.Length == 0 || intensity.Length == 0 || time.Length != intensity.Length) return null;
            if (scanwindow <= 0) return null;
            double[] candidates = FindPeakCandidates(time, intensity, center, width, scanwindow, heightratio);

            return candidates;
        }

        public static int[] FindIndexOfPeaks(double[] time, double[] intensity, double center, double width, double scanwindow,
            double heightratio)
        {
            if (time.Length == 0 || intensity.Length == 0 || time.Length != intensity.Length) return null;
            if (scanwindow <= 0) return null;
            int[] candidates = FindIndexOfPeakCandidates(time, intensity, center, width, scanwindow, heightratio);

            return candidates;
        }



        /// <summary>
        /// Scans from the sample nearest center − width/2 to the one nearest center + width/2 +
        /// scanwindow, keeping a running maximum. Once a sample lies more than scanwindow after
        /// that maximum, the maximum is emitted, unless it is still the window's first sample, and
        /// the scan restarts from the current sample. Times 0 to 3 with intensities {1,3,2,1} and
        /// scanwindow 1.5 emit time 1 when i reaches 3.
        /// </summary>
        private static double[] FindPeakCandidates(double[] time, double[] intensity, double center, double width, double scanwindow,
            double heightratio)
        {
            List<double> candidates = new List<double>();
            int indexWindowStart = FindIndexOfNearestItem(time, center - width / 2, "center - width / 2");
            int indexWindowEnd = FindIndexOfNearestItem(time, center + width / 2 + scanwindow, "center + width/2 + scanwindow");

            int indexOfPossiblePeak = indexWindowStart;
            for (int i = indexWindowStart; i <= indexWindowEnd; i++)
            {
                if (time[i] - time[indexOfPossiblePeak] > scanwindow)
                {
                    if (indexOfPossiblePeak != indexWindowStart)
                    {
                        candidates.Add(time[indexOfPossiblePeak]);

                    }
                    indexOfPossiblePeak = i;
                }


                // The strict comparison keeps the earliest of several equal intensities as the
                // running maximum.
                if (intensity[i] > intensity[indexOfPossiblePeak])
                {
                    indexOfPossiblePeak = i;
                }

                // At the window end the running maximum is emitted unless it is the last sample
                // itself.
                if (i == indexWindowEnd && i != indexOfPossiblePeak)
                {

                        candidates.Add(time[indexOfPossiblePeak]);
                }
            }
            return candidates.ToArray();
        }

        /// <summary>
        /// Same scan as FindPeakCandidates, but it returns sample indices, in ascending order,
        /// instead of times.
        /// </summary>
        private static int[] FindIndexOfPeakCandidates(double[] time, double[] intensity, double center, double width, double scanwindow,
            double heightratio)
        {
            List<int> candidates = new List<int>();
            int indexWindowStart = FindIndexOfNearestItem(time, center - width / 2, "center - width / 2");
            int indexWindowEnd = FindIndexOfNearestItem(time, center + width / 2 + scanwindow, "center + width/2 + scanwindow");

            int indexOfPossiblePeak = indexWindowStart;
            for (int i = indexWindowStart; i <= indexWindowEnd; i++)
            {
                if (time[i] - time[indexOfPossiblePeak] > scanwindow)
                {
                    if (indexOfPossiblePeak != indexWindowStart)
                    {
                        candidates.Add(indexOfPossiblePeak);

                    }
                    indexOfPossiblePeak = i;
                }


                if (intensity[i] > intensity[indexOfPossiblePeak])
                {
                    indexOfPossiblePeak = i;
                }

                if (i == indexWindowEnd && i != indexOfPossiblePeak)
                {

                    candidates.Add(indexOfPossiblePeak);
                }
            }
            return candidates.ToArray();
        }
        private static void RefinePeakPosition(double[] time, double[] intensity, double[] peaks, double threshold)
        {
            // Leaves peaks unchanged unless threshold lies strictly between 0 and 1. Otherwise
            // peaks[i] is rewritten in place for each index from 1 upward.
            if (threshold <= 0.0 || threshold >= 1.0)
                return;
            for (int i = 1; i < peaks.Length; i++)
            {
                int left = 0;
                int right = peaks.Length - 1;
                int indexOfPeak = FindIndexOfNearestItem(time, peaks[i], "peaks[i]");
                
                // Walks left from the peak's sample to the first sample at or below threshold
                // times the peak height.
                for (int j = indexOfPeak; j >= 0; j--)
                {
                    
                    if (intensity[j] <= intensity[indexOfPeak] * threshold)
                    {
                        left = j;
                        break;
                    }
                }
                for (int j = indexOfPeak; j < peaks.Length; j++)
                {
                    
                    if (intensity[j] <= intensity[indexOfPeak] * threshold)
                    {
                        right = j;
                        break;
                    }
                }

                peaks[i] = time[FindIndexOfNearestItem(time, left +(right - left) / 2, "left + (right - left) / 2" )];

            }
            

        }
        /// <summary>
        /// Null or empty input comes back as is. Otherwise, after an optional Compact, each run of
        /// equal times is spread apart by steps of 1e-7 so that the times become distinct. The new
        /// trace shares its Intensity array with the input, and OriginalIntensity is set to that
        /// same array.
        /// </summary>
        public static TraceData Cleanup(TraceData tracedata, bool CreateCompactTrace)
        {

            if (tracedata == null) return tracedata;
            if (tracedata.Length == 0) return tracedata;

            if (CreateCompactTrace)
                tracedata = Compact(tracedata);
      
            int length = tracedata.Length;
            TraceData newtrace = new TraceData(tracedata.Length);
            double[] new_time = new double[tracedata.Length];
            newtrace.Intensity = tracedata.Intensity;
            new_time[0] = tracedata.Time[0];
            int consecutive = 0;

            for (int i = 1; i < length; i++)
            {
                // A run ends when a new time appears; its earlier copies are raised by steps of
                // 1e-7. Times {5,5,5,6} become {5, 5+1e-7, 5+2e-7, 6}. The times keep ascending
                // only while a run's total offset stays below the gap to the next time.
                if (tracedata.Time[i] == tracedata.Time[i - 1])
                {
                    new_time[i] = tracedata.Time[i];
                    consecutive++;
                }
                else
                {
                    new_time[i] = tracedata.Time[i];
                    for (int j = 1; j <= consecutive; j++)
                    {
                        new_time[i - j] += 0.0000001 * (consecutive - j + 1);
                    }
                    consecutive = 0;
                }

                // A run reaching the last sample is spread the same way: {4,5,5,5} becomes {4, 5,
                // 5+1e-7, 5+2e-7}.
                if (i == length - 1 && consecutive > 0)
                {
                    for (int j = 0; j < consecutive; j++)
                    {
                        new_time[i - j] += 0.0000001 * (consecutive - j);
                    }
                }
            } 
            newtrace.Time = new_time;
            newtrace.OriginalIntensity = newtrace.Intensity;
            return newtrace;
        }

        /// <summary>
        /// Drops the inner samples of each run of equal consecutive intensities and keeps the first
        /// and last of the run. Intensities {0,0,0,5} keep indices {0,2,3}, and {5,0,0,0} keeps
        /// {0,1,3}. Traces with fewer than 3 points come back as is, and the result has no
        /// OriginalIntensity.
        /// </summary>
        private static TraceData Compact(TraceData tracedata)
        {
            int n = tracedata.Length;
            if (tracedata.Length < 3) return tracedata;
            List<double> intensity = new List<double>();
            List<double> time = new List<double>();

            bool Repeating = false;
            // p starts one above the first intensity, so the first sample is always kept.
            double p = tracedata.Intensity[0] + 1.0;
            for (int i = 0; i < tracedata.Length; i++)
            {
                if (tracedata.Intensity[i] != p)
                {
                    if (Repeating)
                    {
                        intensity.Add(tracedata.Intensity[i - 1]);
                        time.Add(tracedata.Time[i - 1]);
                        Repeating = false;
                    }

                    intensity.Add(tracedata.Intensity[i]);
                    time.Add(tracedata.Time[i]);
                    p = tracedata.Intensity[i];
                }
                else
                {

                    if (i == tracedata.Length - 1)
                    {
                        intensity.Add(tracedata.Intensity[i]);
                        time.Add(tracedata.Time[i]);
                    }

                    Repeating = true;

                }
            }
            return new TraceData(time.Count) { Time = time.ToArray(), Intensity = intensity.ToArray() };
        }
        /// <summary>
        /// Subtracts trace2 from trace1.
        /// </summary>
        public static double[] Subtract(TraceData trace1, TraceData trace2, double factor, bool allowNegativeIntensity,
            double subtractionStartTime = -1, double subtractionEndTime = -1)
        {

            // Returns null when the window misses trace2's time span or trace1's time span. An end
            // time of −1 means there is no end bound.
            if (subtractionStartTime >= trace2.EndTime || (subtractionEndTime != -1 && subtractionEndTime <= trace2.StartTime))
                return null;
            if ((subtractionEndTime != -1 && trace1.StartTime > subtractionEndTime) || trace1.EndTime < subtractionStartTime)
                return null;


            int length1 = trace1.Length;
            int length2 = trace2.Length;

            int startIndex = 0;
            int endIndex = length1 - 1;
            int j = 0;

            // Clips the window to trace2's span, because trace2 heights are only read between its
            // first and last times.
            if (subtractionStartTime < trace2.StartTime)
                subtractionStartTime = trace2.StartTime;
            if (subtractionEndTime == -1 || subtractionEndTime > trace2.EndTime)
                subtractionEndTime = trace2.EndTime;


            // startIndex becomes the first trace1 sample inside the window. If trace1 instead
            // starts inside the window, j is set to the last trace2 sample at or before trace1's
            // first time, so the bracketing walk starts there.
            if (trace1.StartTime < subtractionStartTime)
            {
                startIndex = 0;
                for (; startIndex < length1; startIndex++)
                {
                    if (trace1.Time[startIndex] >= subtractionStartTime) break;
                }
            }
            else
            {
                j = 0;
                for (; j < length2; j++)
                {
                    if (trace2.Time[j] > trace1.StartTime)
                    {
                        j--;
                        break;
                    }
                }
            }

            // endIndex becomes the last trace1 sample at or before the window end.
            if (trace1.EndTime > subtractionEndTime)
            {
                endIndex = length1 - 1;
                for (; endIndex >= 0; endIndex--)
                {
                    if (trace1.Time[endIndex] <= subtractionEndTime) break;
                }
            }
            double[] newIntensity = new double[length1];

            // trace1 samples outside startIndex..endIndex keep their intensity. Inside that range
            // j only moves forward, so both Time arrays must ascend.
            for (int i = 0; i < length1; i++)
            {

                if (i < startIndex)
                {
                    newIntensity[i] = trace1.Intensity[i];
                    continue;
                }
                if (i > endIndex)
                {
                    newIntensity[i] = trace1.Intensity[i];
                    continue;
                }

                double t1 = trace1.Time[i];


                // Finds the trace2 pair around t1 and subtracts factor times trace2's height
                // there. An exact time match uses that sample; otherwise the straight-line value
                // is used. trace2 points (0, 4) and (2, 8) at t1 = 0.5 give (4×1.5 + 8×0.5)/2 = 5.
                while (true)
                {
                    var t2 = trace2.Time[j];
                    if (t1 == t2)
                    {
                        newIntensity[i] = trace1.Intensity[i] - factor * trace2.Intensity[j];
                        break;
                    }

                    if (t1 < trace2.Time[j + 1] && t2 < t1)
                    {
                        newIntensity[i] = trace1.Intensity[i] - factor * (trace2.Intensity[j] * (trace2.Time[j + 1] - t1) +
                                                                          trace2.Intensity[j + 1] *
                                                                          (t1 - t2)) /
                                          (trace2.Time[j + 1] - t2);

                        break;

                    }
                    j++;
                }
                // Negative results become 0 unless allowNegativeIntensity is true.
                if (newIntensity[i] < 0 && allowNegativeIntensity == false)
                {
                    newIntensity[i] = 0;
                }

            }
    
            return newIntensity;

        }

        /// <summary>
        /// Centered moving average over an odd number of points. The first and last span samples
        /// are copied unchanged. With points 3, {1,2,6,3} becomes {1, 3, 11/3, 3}.
        /// </summary>
        public static double[] Smooth(TraceData trace, int points)
        {
            if (points % 2 == 0 || points < 2) return trace.Intensity;
            int span = (points - 1) / 2;

            int n = trace.Time.Length;
            double[] smoothedIntensity = new double[n];
            for (int i = 0; i < span; i++)
            {
                smoothedIntensity[i] = trace.Intensity[i];
                smoothedIntensity[n - i - 1] = trace.Intensity[n - i - 1];
            }
            for (int i = 0; i < n - points + 1; i++)
            {
                double s = 0;
                double ave = 0;
                for (int j = i; j < i + points; j++)
                {
                    s += trace.Intensity[j];
                }
                ave = s / points;
                smoothedIntensity[i + span] = ave;
            }

            return smoothedIntensity;
        }

        /// <summary>
        /// Works on a copy, so trace.Intensity itself is not modified. For each sample, the window
        /// runs from the first sample after time − width/2 to the last at or before time + width/2.
        /// A window that runs past either end of the trace gives −1 from the search, which yields
        /// start 0 at the low end and leaves the sample unsmoothed at the high end. For times 0 to
        /// 4 and width 3, sample 2 averages indices 1 to 3.
        /// </summary>
        public static double[] SmoothByTimeWindow(TraceData trace, double width, int repeats)
        {
            double[] intensity1 = new double[trace.Time.Length];
            trace.Intensity.CopyTo(intensity1, 0);

            for (int reps = 0; reps < repeats; reps++)
            {
                for (int i = 0; i < trace.Length; i++)
              {
                    int indexOfStart = FindIndexOfItemOrNearestLeadingItem(trace.Time, trace.Time[i] - width / 2) + 1;
                    int indexOfEnd = FindIndexOfItemOrNearestLeadingItem(trace.Time, trace.Time[i] + width / 2);
                    if (indexOfStart < i && indexOfEnd > i)
                    {
                        // Averages read intensity1, which this pass has already updated for lower
                        // indices. A sample is only changed when the window holds at least one
                        // neighbour on each side.
                        intensity1[i] = intensity1.Skip(indexOfStart).Take(indexOfEnd - indexOfStart + 1).Average();
                    }
                    else intensity1[i] = intensity1[i];
                }
            }


            return intensity1;
        }

        /// <summary>
        /// Smoothes by a Gaussian filter whose size (3, 5 or 7 points) is chosen from the time window width.
        /// http://en.m.wikipedia.org/wiki/Gaussian_filter
        /// </summary>
        /// <param name="trace">TraceData</param>
        /// <param name="width">the time window width</param>
        /// <param name="repeats">repeats</param>
        /// <returns>Smoothed intensity as double[]</returns>
        public static double[] GaussianSmoothByTimeWindow(TraceData trace, double width, int repeats)
        {

            // Null input gives null, and traces of 3 or fewer points give their own Intensity
            // array.
            if (trace == null || trace.Time.Length <= 3) return trace == null ? null : trace.Intensity;
            int n = trace.Time.Length;
            double[] intensity1;
            
            // num = 2 × floor(width / (2 × average spacing)) + 1. With 11 points spanning 0 to 10,
            // the spacing is 10/11. Width 2 gives num 3, and width 1 gives num 1, which falls to
            // the default and leaves the intensity as it is.
            double ave_dt = (trace.EndTime - trace.StartTime) / trace.Length;
            int num = (int)(width / (2.0 * ave_dt));
            num = num * 2 + 1;
            if (num > 7) num = 7;  //allows Gaussian with sigma = 1 up to.
            switch (num)
            {
                case 3: intensity1 = Points.GaussianSmooth3(trace.Intensity, repeats);
                    break;
                case 5: intensity1 = Points.GaussianSmooth5(trace.Intensity, repeats);
                    break;
                case 7: intensity1 = Points.GaussianSmooth7(trace.Intensity, repeats);
                    break;
                default: intensity1 = trace.Intensity;
                    break;
            }

  
            return intensity1;

        }
        
        

            /// <summary>
            /// With no window, returns the minimum and maximum of the whole Intensity. With a
            /// window, it uses the inclusive slice between the samples nearest tw.start and tw.end.
            /// </summary>
            public IntensityRange IntensityRange(TimeWindow tw = null)
            {
                if (tw == null) return new IntensityRange() { min = Intensity.Min(), max = Intensity.Max() };

                var range = new IntensityRange() { min = 0.0, max = 1.0 };
                int indexOfStart = FindIndexOfNearestItem(Time, tw.start, "startIndex");
                int indexOfEnd = FindIndexOfNearestItem(Time, tw.end, "endIndex");
 
                var slicedInt = Intensity.Skip(indexOfStart).Take(indexOfEnd - indexOfStart + 1).ToList();
                var slicedTime = Time.Skip(indexOfStart).Take(indexOfEnd - indexOfStart + 1).ToList();
                var startTime = slicedTime.ToList()[0];

                if (slicedInt != null && slicedInt.Count() > 0)
                {
                    range.min = slicedInt.Min();
                    range.max = slicedInt.Max();

                }
                return range;

            }
        
        /// <summary>
        /// Same as IntensityRange, but it reads OriginalIntensity while taking the slice indices
        /// from Time.
        /// </summary>
        public IntensityRange OriginalIntensityRange(TimeWindow tw = null)
        {
            if (tw == null) return new IntensityRange() { min = OriginalIntensity.Min(), max = OriginalIntensity.Max() };

            var range = new IntensityRange() { min = 0.0, max = 1.0 };
            int indexOfStart = FindIndexOfNearestItem(Time, tw.start, "startIndex");
            int indexOfEnd = FindIndexOfNearestItem(Time, tw.end, "endIndex");

            var slicedInt = OriginalIntensity.Skip(indexOfStart).Take(indexOfEnd - indexOfStart + 1).ToList();
            var slicedTime = Time.Skip(indexOfStart).Take(indexOfEnd - indexOfStart + 1).ToList();
            var startTime = slicedTime.ToList()[0];

            if (slicedInt != null && slicedInt.Count() > 0)
            {
                range.min = slicedInt.Min();
                range.max = slicedInt.Max();

            }
            return range;

        }
        /// <summary>
        /// When UseCorrrectedTime is true, time is first passed with the owner's
        /// RetentionTimeAnchorPoints_Inverted to Points.Lerp. A time outside the trace span gives
        /// −1. An exact sample time returns that intensity; otherwise the value on the line to the
        /// next sample is returned. Times {0,2} and intensities {4,8} at 0.5 give 4 + 4 × 0.5/2 =
        /// 5.
        /// </summary>
        public static double GetIntensity(SingleTrace trace, double time, bool UseCorrrectedTime)
        {
            if (UseCorrrectedTime)
                time = Points.Lerp(time, trace.Owner.RetentionTimeAnchorPoints_Inverted, true);


            int foundIndex = -1;
            double foundTime = -1;
            double[] list = trace.Time;
            foundIndex = FindIndexOfItemOrNearestLeadingItem(list, time);
            if (foundIndex >= 0)
            {
                foundTime = list[foundIndex];
            }
            else
            {
                return -1;
            }
            var intensity0 = trace.Intensity[foundIndex];

            if (foundTime == time)
                return intensity0;
            if (trace.Intensity.Length > foundIndex + 1)
            {
                double time1 = list[foundIndex + 1];
                double intensity1 = trace.Intensity[foundIndex + 1];
                return intensity0 + (intensity1 - intensity0) * (time - foundTime) / (time1 - foundTime);
            }

            return -1;

        }
        /// <summary>
        /// Normalized "similarity" as scalar product between 2 vectors, named Su.
        /// Reference Appl. Spec. Vol. 59, No. 12, 2005
        /// A Study of Algorithms for Spectrum Comparison With Unknown Impurity Spectra
        /// Su = {(Signal.IntSignal*reference.IntSignal) % ..
        ///      sqrt[(Signal.IntSignal**2)%*(reference.IntSignal**2)%]}
        /// Su = normSignal.IntSignal*normReference.IntSignal / norm(normSignal.IntSignal^2 * normReferece.IntSignal^2)
        /// </summary>
        /// <param name="trace1">The signal trace.</param>
        /// <param name="trace2">The reference trace.</param>
        /// <param name="startTime">The start time of the compared range.</param>
        /// <param name="endTime">The end time of the compared range.</param>
        /// <returns>Nullable double value of "similarity", i.e. normalized scalar product of vectors,  Null
        /// if an error occurs./// </returns>
        public static double? Similarity(TraceData trace1, TraceData trace2, double startTime, double endTime)
        {
            // Subtract with factor 1 and negatives allowed, so difference is 0 outside the window
            // and trace2's matched height inside it. Both arrays are cut to the samples nearest
            // startTime and endTime and passed through Points.Normalize before the dot product. A
            // window that misses either trace, or a null from Normalize, returns null.
            double[] signalArea = trace1.Intensity;
            double[] referenceArea = Subtract(trace1, trace2, 1, true, startTime, endTime);
            
            if (referenceArea == null) return null;
            double[] difference = (signalArea.Zip(referenceArea, (x, y) => x - y)).ToArray();

            int indexOfStart = FindIndexOfNearestItem(trace1.Time, startTime, "");
            int indexOfEnd = FindIndexOfNearestItem(trace1.Time, endTime, "");
            signalArea = Points.Normalize(signalArea.Skip(indexOfStart).Take(indexOfEnd - indexOfStart + 1).ToArray());
            difference = Points.Normalize(difference.Skip(indexOfStart).Take(indexOfEnd - indexOfStart + 1).ToArray());


            if (signalArea == null || difference == null) return null;
            return (signalArea.Zip(difference, (x, y) => x * y).Sum());
        }
    }
}
