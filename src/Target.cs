/*
 * Describes one target: a transition, integration and acquisition windows, formula data, and
 * per-data-file results. DataFiles, Traces and Areas are parallel lists indexed by sample and kept
 * the same length by AddDataFile and RemoveDataFile. ResolveTraces fills Traces, and the area
 * methods read them to fill Areas, so the calls need that order. IsotopeEffectToTarget decides
 * whether another target's transition could be an isotope of this one and, if so, asks
 * Isotope.iRatio for the contribution.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms.DataVisualization.Charting;
using Traces.Formula;

namespace Traces
{
    public class Target : IComparable<Target>
    {
        public string CompoundName { get; set; }
        public string CompoundFamilyName { get; set; }
        public string Formula { get; set; }
        public string MS2Formula { get; set; }
        public Transition Transition { get; set; }
        public MS2FormulaType MS2FormulaType { get; set; }
        public double IntegrationStartTime { get; set; }
        public double IntegrationEndTime { get; set; }
        public double AcquisitionStartTime { get; set; }
        public double AcquisitionEndTime { get; set; }
        public int DepthOfDeisotoping { get; set; }
        public bool IsUsedForDeisotoping { get; set; }
        public bool NoResultsRequired { get; set; }
        public bool DeisotopeByQ1MassValue { get; set; }

        /// <summary>
        /// Backing values for RetentionTime and IntegrationTimeWindow are set only by the
        /// constructor and SetSchedule. Assigning IntegrationStartTime or IntegrationEndTime
        /// directly leaves them unchanged.
        /// </summary>
        private double _RetentionTime;
        private double _IntegrationTimeWindow;
        public Dictionary<Target, double> DeisotopeTargets;
        public List<DataFile> DataFiles;
        public List<SingleTrace> Traces;
        public List<double> Areas;

        /// <summary>
        /// True when at least one sample is attached and the first sample's trace has been
        /// resolved; later samples aren't checked.
        /// </summary>
        public bool HasTraceData
        {
            get
            {
                if (this.Traces.Count > 0 && this.Traces[0] != null)
                {
                    return true;
                }

                return false;
            }
        }

        public double RetentionTime
        {
            get
            {
                return _RetentionTime;
            }
        }

        public double IntegrationTimeWindow
        {
            get
            {
                return _IntegrationTimeWindow;
            }
        }

        /// <summary>
        /// The acquisition window starts out equal to the integration window. For example, 2.0 to
        /// 3.0 gives RetentionTime 2.5 and IntegrationTimeWindow 1.0.
        /// </summary>
        public Target(string compoundName, Transition transition, double startTime, double endTime)
        {
            this.CompoundName = compoundName;
            this.CompoundFamilyName = "";
            this.Formula = "";
            this.MS2Formula = "";
            this.Transition = transition;
            this.MS2FormulaType = MS2FormulaType.NotDefined;
            this.IntegrationStartTime = startTime;
            this.IntegrationEndTime = endTime;
            this.AcquisitionStartTime = startTime;
            this.AcquisitionEndTime = endTime;
            this.DepthOfDeisotoping = Constants.DepthOfDeisotoping;
            this.IsUsedForDeisotoping = true;
            this.NoResultsRequired = false;
            this.DeisotopeByQ1MassValue = false;
            this._RetentionTime = (IntegrationStartTime + IntegrationEndTime) / 2.0;
            this._IntegrationTimeWindow = IntegrationEndTime - IntegrationStartTime;
            this.DeisotopeTargets = new Dictionary<Target, double>();
            this.DataFiles = new List<DataFile>();
            this.Traces = new List<SingleTrace>();
            this.Areas = new List<double>();
        }

        /// <summary>
        /// Ordering follows Transition.CompareTo, and a null argument throws.
        /// </summary>
        public int CompareTo(Target other)
        {
            if (other == null)
            {
                throw new ArgumentNullException();
            }

            return this.Transition.CompareTo(other.Transition);
        }

        /// <summary>
        /// Ignores a negative retention time or a window that isn't positive. The window is centred
        /// on the retention time, but it is shifted to start at 0 when it would begin earlier:
        /// retention 1.0 with window 4.0 gives 0.0 to 4.0 instead of -1.0 to 3.0, while
        /// RetentionTime stays 1.0.
        /// </summary>
        public void SetSchedule(double retentiontime, double timewindow)
        {
            if (retentiontime < 0 || timewindow <= 0)
            {
                return;
            }
            else
            {
                this.IntegrationStartTime = retentiontime - timewindow / 2.0;
                if (this.IntegrationStartTime < 0)
                {
                    this.IntegrationStartTime = 0;
                }
                this.IntegrationEndTime = this.IntegrationStartTime + timewindow;
                this._RetentionTime = retentiontime;
                this._IntegrationTimeWindow = timewindow;
            }
        }

        /// <summary>
        /// Adds a null trace and a zero area at the same index, so the three lists stay aligned.
        /// </summary>
        public void AddDataFile(DataFile datafile)
        {
            DataFiles.Add(datafile);
            this.Traces.Add(null);
            Areas.Add(0.0);
        }

        /// <summary>
        /// Removes every occurrence of the file from all three lists and returns how many were
        /// removed, which is 0 if the file wasn't there.
        /// </summary>
        public int RemoveDataFile(DataFile datafile)
        {
            int index;
            int removedCount = 0;

            while ((index = DataFiles.IndexOf(datafile)) >= 0)
            {
                DataFiles.RemoveAt(index);
                this.Traces.RemoveAt(index);
                Areas.RemoveAt(index);
                removedCount++;
            }

            return removedCount;
        }

        /// <summary>
        /// For each sample, takes the first index FindClosestTraces returns, or null when it
        /// returns none.
        /// </summary>
        public void ResolveTraces()
        {
            for (int i = 0; i < DataFiles.Count; i++)
            {
                var indices = DataFiles[i].FindClosestTraces(this.Transition, null);
                if (indices.Count() > 0)
                {
                    this.Traces[i] = DataFiles[i].Traces[indices[0]];
                }
                else
                {
                    this.Traces[i] = null;
                }
            }
        }

        /// <summary>
        /// Integrates the trace over the integration window and keeps the first element of the
        /// result; a sample without a resolved trace gets 0.
        /// </summary>
        public void CalculateAreaForSampleIndex(int sampleIndex)
        {
            if (this.Traces[sampleIndex] != null)
            {
                Areas[sampleIndex] = this.Traces[sampleIndex].TraceData.Integrate(this.IntegrationStartTime, this.IntegrationEndTime)[0];
            }
            else
            {
                Areas[sampleIndex] = 0.0;
            }
        }

        /// <summary>
        /// Samples are computed in parallel, and each iteration writes only its own index of Areas.
        /// </summary>
        public void CalculateAreaForAllSamples()
        {
            Parallel.For(0, Areas.Count,
               x =>
               {
                   this.CalculateAreaForSampleIndex(x);
                   // Files run in parallel, so a data file listed twice has TotalArea updated from
                   // two threads; the lock keeps both additions. Totals also accumulate across
                   // calls, since nothing here resets them.
                   lock (DataFiles[x]) DataFiles[x].TotalArea += Areas[x];
               }
            );
        }

        /// <summary>
        /// Sets each sample's area to 0; DataFile.TotalArea isn't touched.
        /// </summary>
        public void ClearAreaForAllSamples()
        {
            Parallel.For(0, Areas.Count,
               x =>
               {
                   Areas[x] = 0;
               }
            );
        }

        /// <summary>
        /// Calculates the contribution of anotherTarget to this target for the purpose of deisotoping.
        /// </summary>
        public double IsotopeEffectToTarget(Target anotherTarget)
        {
            // Missing formula data, a depth of zero or less, or a target excluded from deisotoping
            // means no contribution.
            if(this.Formula == "") { return 0.0; }
            if(this.MS2Formula == "") { return 0.0; }
            if(this.MS2FormulaType == MS2FormulaType.NotDefined) { return 0.0; }
            if(this.DepthOfDeisotoping <= 0) { return 0.0; }
            if(this.IsUsedForDeisotoping == false) { return 0.0; }

            // Polarity should be the same
            if(this.Transition.Polarity != anotherTarget.Transition.Polarity) { return 0.0; }
            
            // CE should be in the range of given tolerance
            if(this.Transition.CE - anotherTarget.Transition.CE > Constants.CETolerance || anotherTarget.Transition.CE - this.Transition.CE > Constants.CETolerance) { return 0.0; }

            // Q1 and Q3 should be larger than or equal to ones of the isotope
            if(this.Transition.Q1 + 1 > anotherTarget.Transition.Q1 + Constants.Q1Tolerance || this.Transition.Q3 > anotherTarget.Transition.Q3 + Constants.Q3Tolerance) { return 0.0; }

            // Q1 should not be of which the exact mass is larger than the Q1 of the target
            if(this.Transition.Q1 + this.DepthOfDeisotoping + Constants.Q1Tolerance < anotherTarget.Transition.Q1) { return 0.0; }

            // Q1 should not be of which the exact mass is smaller than the Q1 of the target
            double diffQ1 = anotherTarget.Transition.Q1 - this.Transition.Q1;
            // Rounding splits the difference into a whole isotope step and a remainder, and the
            // remainder must lie within the tolerance. Example: Q1 500.00 against 501.02 gives
            // step 1 and remainder 0.02. A difference of 1.5 rounds away from zero to step 2 with
            // remainder -0.5, which fails any tolerance below 0.5.
            int stepQ1 = (int)Math.Round(diffQ1, 0, MidpointRounding.AwayFromZero);
            diffQ1 = diffQ1 - stepQ1;
            if(diffQ1 + Constants.Q1Tolerance < 0 || diffQ1 - Constants.Q1Tolerance > 0) { return 0.0; }

            // Q3 should not be of which the exact mass is off from the Q3 of the target
            double diffQ3 = anotherTarget.Transition.Q3 - this.Transition.Q3;
            // Together with the earlier checks, stepQ1 runs from 1 up to DepthOfDeisotoping and
            // stepQ3 is at least 0; both steps are passed to iRatio.
            int stepQ3 = (int)Math.Round(diffQ3, 0, MidpointRounding.AwayFromZero);
            diffQ3 = diffQ3 - stepQ3;
            if(diffQ3 + Constants.Q3Tolerance < 0 || diffQ3 - Constants.Q3Tolerance > 0) { return 0.0; }

            // Check MS2FormulaType that constant product or constant neutral loss is concerned and return contribution
            return Isotope.iRatio(this.Formula, this.MS2Formula, this.MS2FormulaType, this.DepthOfDeisotoping, stepQ1, stepQ3);
        }
    }
}
