/*
 * Represents one chromatogram trace: a transition, its time and intensity data, and the data file
 * that owns it, whose anchors map raw times to corrected times. Integrate, IntensityRange and
 * OriginalIntensityRange take corrected times and map them back to raw times through the owner's
 * inverted anchor map before calling TraceData. CorrectedTime maps the other way and caches its
 * array until the owner's anchors change. Traces sort by transition, then start time, then end
 * time. They can be merged when all transition fields match, compared by cosine similarity of
 * sampled shapes, and scanned through their first derivative for candidate integration targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Traces.Utility;

namespace Traces
{
    public class SingleTrace : IComparable
    {
        public Transition Transition { get; private set; }
        public TraceData TraceData { get; private set; }
        public DataFile Owner { get; private set; }

        public SingleTrace(Transition transition, TraceData tracedata,DataFile datafile)
        {
            Transition = transition;
            TraceData = tracedata;
            Owner = datafile;

            Targets = new List<IntegrationTarget>();
        }

        public List<IntegrationTarget> Targets{get; internal set;}

        /// <summary>
        /// Changing the owner also changes which anchor maps all the time conversions use.
        /// </summary>
        public void SetOwner(DataFile dataFile)
        {
            Owner = dataFile;
        }


        public int Length { get => TraceData.Length; }
        public double[] Intensity { get => TraceData.Intensity; }
        public double[] Time { get => TraceData.Time; }
        public double[] OriginalIntensity { get => TraceData.OriginalIntensity; }
        public double StartTime { get => TraceData.StartTime; }
        public double EndTime { get => TraceData.EndTime; }

        /// <summary>
        /// Maps one raw sample time through the owner's anchors on every call, without using the
        /// CorrectedTime cache.
        /// </summary>
        public double GetCorrectedTime(int i)
        {
            return Traces.Utility.Points.Lerp(Time[i], Owner.RetentionTimeAnchorPoints, true);
        }


        /// <summary>
        /// Copy of the owner's anchors taken when correctedTime was last built; it is used to
        /// detect later anchor edits.
        /// </summary>
        SortedDictionary<double, double> retentionTimeAnchorPoints;
        // 整条色谱图的保留时间校准数组，依托于Owner的保留时间锚点，所以如果锚点修改了，这组数据也要重新计算
        double[] correctedTime;
        public double[] CorrectedTime
        {
            get
            {
                // Rebuilds when nothing is cached yet, when the anchor count differs, or when any
                // key or value differs from the snapshot. Each access therefore costs a pass over
                // the anchors.
                bool update = false;
                if (correctedTime == null)
                {
                    update = true;
                }
                else
                {
                    // compare whether Anchorpoints should update
                    if (Owner.RetentionTimeAnchorPoints.Count != retentionTimeAnchorPoints.Count)
                    {
                        update = true;
                    }
                    else
                    {
                        foreach (var kvp in Owner.RetentionTimeAnchorPoints)
                        {
                            if (!retentionTimeAnchorPoints.ContainsKey(kvp.Key) 
                                || retentionTimeAnchorPoints[kvp.Key] != kvp.Value)
                            {
                                update = true;
                            }
                        }
                    }
                }

                if (update)
                {
                    correctedTime = Traces.Utility.Points.Lerp(Time, Owner.RetentionTimeAnchorPoints);
                    // A copy is stored rather than the owner's map itself; sharing the map would
                    // make every later comparison match and the cache would go stale.
                    retentionTimeAnchorPoints = new SortedDictionary<double, double>(Owner.RetentionTimeAnchorPoints);
                    return correctedTime;
                }
                else
                {
                    return correctedTime;
                }
            }

        }


        // sorting rules: by transition, then by StartTime, and then by EndTime
        public int CompareTo(object obj)
        {
            // A null argument throws ArgumentNullException, and a non-SingleTrace argument throws
            // ArgumentException.
            if (obj == null) throw new ArgumentNullException();
            SingleTrace trace = obj as SingleTrace;
            if (trace is null)
                throw new ArgumentException();

            int tran_result = this.Transition.CompareTo(trace.Transition);

            // if not equal, return
            if (tran_result != 0)
            {
                return tran_result;
            }
            else
            {
                int st_result = this.StartTime.CompareTo(trace.StartTime);
                if (st_result != 0)
                {
                    return st_result;
                }
                else
                {
                    int et_result = this.EndTime.CompareTo(trace.EndTime);
                    if (et_result != 0)
                    {
                        return et_result;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        public bool Combine(SingleTrace combineTrace)
        {
            // Merging needs exact equality of Q1, Q3, CE and polarity, with no tolerance. On a
            // mismatch the data is left unchanged and false is returned.
            if ((this.Transition.Q1 == combineTrace.Transition.Q1) && (this.Transition.Q3 == combineTrace.Transition.Q3) &&
                (this.Transition.CE == combineTrace.Transition.CE) && (this.Transition.Polarity == combineTrace.Transition.Polarity))
            {
                TraceData = TraceData.Blend(TraceData, combineTrace.TraceData);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Integrate this trace with the start and end time.
        /// </summary>
        /// <param name="startTime"> Start Time</param>
        /// <param name="endTime">End Time</param>
        /// <returns></returns>
        public double[] Integrate(double startTime, double endTime)
        {
            // The arguments are corrected times, so they are mapped back to raw times before
            // integrating the raw data.
            double t1 = Traces.Utility.Points.Lerp(startTime, Owner.RetentionTimeAnchorPoints_Inverted, true);
            double t2 = Traces.Utility.Points.Lerp(endTime, Owner.RetentionTimeAnchorPoints_Inverted, true);

            return TraceData.Integrate(t1, t2);
        }

        /// <summary>
        /// 在开始和结束时间之间按 segments 等间距对曲线形态取样，并减去基线
        /// </summary>
        /// <param name="starttime"></param>
        /// <param name="endtime"></param>
        /// <param name="baselinelevel"></param>
        /// <param name="segments"></param>
        /// <returns></returns>
        public List<double> Shape(double starttime, double endtime, double baselinelevel, int segments)
        {
            // Returns null, not an empty list, for a non-positive segment count or an empty or
            // reversed window.
            if(segments <=0 || starttime >= endtime)
            {
                return null;
            }
            
            // Samples are taken at starttime + i * step for i from 0 to segments - 1, so endtime
            // itself is never sampled. For example, 1.0 to 2.0 with 4 segments samples 1.0, 1.25,
            // 1.5 and 1.75.
            double step = (endtime - starttime) / segments;
            List<double> shape = new List<double>();
            for (int i = 0; i < segments; i++)
            {
                shape.Add(TraceData.GetIntensity(this, starttime + i * step, true) - baselinelevel);
            }
            return shape;
        }

        public IntensityRange IntensityRange(TimeWindow tw = null)
        {
            // Without a window, the range is taken over the whole trace with no time mapping.
            if (tw == null) return TraceData.IntensityRange(null);
            // The window bounds are corrected times and are mapped back to raw times.
            TimeWindow inverted = new TimeWindow();
            inverted.start = Points.Lerp(tw.start, Owner.RetentionTimeAnchorPoints_Inverted, true);
            inverted.end = Points.Lerp(tw.end, Owner.RetentionTimeAnchorPoints_Inverted, true);
            return TraceData.IntensityRange(inverted);
        }
        public IntensityRange OriginalIntensityRange(TimeWindow tw = null)
        {
            // Same as IntensityRange, but over the original intensities.
            if (tw == null) return TraceData.OriginalIntensityRange(null);
            TimeWindow inverted = new TimeWindow();
            inverted.start = Points.Lerp(tw.start, Owner.RetentionTimeAnchorPoints_Inverted, true);
            inverted.end = Points.Lerp(tw.end, Owner.RetentionTimeAnchorPoints_Inverted, true);
            return TraceData.OriginalIntensityRange(inverted);
        }
       
        public double TotalArea
        {
            get
            {
                // Element 0 of the integration result over the raw times, which need no anchor
                // mapping. First() throws when Time is empty.
                return TraceData.Integrate(Time.First(), Time.Last())[0];
            }
        }

        public List<KeyValuePair<double, double>> FindRegionsAboveIntensityThreshold(double threshold, double widthfactor)
        {
            return TraceData.FindRegionsAboveIntensityThreshold(threshold, widthfactor);
        }

        /// <summary>
        /// Works on the first derivative of the trace. A rise above the upper threshold opens a
        /// region, and a fall below the negative lower threshold closes it. End times are stored
        /// negated so they can be told apart from starts. Returns null, not an empty list, when
        /// nothing is found.
        /// </summary>
        internal List<IntegrationTarget> FindTargetableRegions(Analyzer2 analyzer)
        {
            List<IntegrationTarget> output = new List<IntegrationTarget>();

            SingleTrace dch = IntegrationTarget.GetDifferentiatedChrom(this, 1);
            double dch_upper_max = dch.Intensity.Max();
            double dch_lower_max = dch.Intensity.Min();

            // possibly empty set if for example, intensities are all zero! OR all positive or all negative (at least one is bad considering signifiance...)
            double dch_upper_thresh = 0.05 * Stats.Stdev(dch.Intensity.Where(item => item >= 0));
            double dch_lower_thresh = 0.05 * Stats.Stdev(dch.Intensity.Where(item => item < 0));

            double upperRatio = dch_upper_thresh / dch_upper_max;
            double lowerRatio = dch_lower_thresh / dch_lower_max;
            // Search each
            double[] x = dch.Time;
            double[] y = dch.Intensity;

            List<double> boundaries = new List<double>();
            // State 1 waits for a rise, state 2 waits for the first fall after a rise, and state 3
            // extends the fall until the next rise.
            int state = 1;

            for (int i = 0; i < dch.Length; i++)
            {
                if (state == 1)
                {
                    if (y[i] > dch_upper_thresh)
                    {
                        state = 2;
                        boundaries.Add(x[i]);
                    }
                }
                else if (state == 2)
                {
                    if (y[i] < -dch_lower_thresh)
                    {
                        boundaries.Add(-1 * x[i]);
                        state = 3;
                    }
                }
                else if (state == 3)
                {
                    // While still in state 3, each further sample below the lower threshold moves
                    // the end later. The end therefore becomes the last such sample before the
                    // next rise.
                    if (y[i] < -dch_lower_thresh)
                    {
                        // continue searching
                        boundaries[boundaries.Count - 1] = -1 * x[i];
                    }
                    else if (y[i] > dch_upper_thresh)
                    {
                        state = 2;
                        boundaries.Add(x[i]);
                    }
                }
            }

            // create a target for each pair of boundaries
            if (boundaries.Count > 1)
            {
                // Boundaries are read as (start, end) pairs. A trailing unmatched start is dropped
                // by the integer division: [1.2, -1.8, 3.0] yields one pair, 1.2 to 1.8.
                for (int k = 0; k < boundaries.Count / 2; k++)
                {
                    // Both times are rounded to three decimals and used in the name
                    // "<TransitionString>_p1-p2".
                    double p1 = Math.Round(boundaries[2 * k], 3);
                    double p2 = Math.Round(-1 * boundaries[2 * k + 1], 3);

                    string name = this.Transition.TransitionString + "_" + p1.ToString() + "-" + p2.ToString();
                    output.Add(new IntegrationTarget(name, this.Transition, p1, p2, IntegrationTargetType.Target, analyzer, null));
                }
            }
            
            if (output.Count > 0)
                return output;
            return null;
        }

        // 计算两条色谱在指定时间范围内的形状相似度（余弦相似度）
        public double SimilarityTo(SingleTrace compareto, double starttime, double endtime, int segments)
        {
            // Invalid input returns 0 instead of a similarity score.
            if (compareto == null || segments <= 0 || starttime >= endtime)
            {
                return 0;
            }

            double step = (endtime - starttime) / segments;
            List<double> thisShape = new List<double>();
            List<double> compShape = new List<double>();
            for (int i = 0; i < segments; i++)
            {
                // Both traces are sampled at the same times. Unlike Shape, no baseline is
                // subtracted.
                thisShape.Add(TraceData.GetIntensity(this, starttime + i * step, true));
                compShape.Add(TraceData.GetIntensity(compareto, starttime + i * step, true));
            }

            // thisShape is passed as the only candidate, so the first score is the similarity
            // between the two shapes.
            return Traces.Utility.Points.CosineSimilarities(compShape, new List<List<double>> { thisShape })[0];
        }

    }

}
