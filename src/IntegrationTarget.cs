using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Traces.Formula;
using Traces.Utility;

namespace Traces
{
    /// <summary>
    /// The integration result of one trace over an entry's window. -1 means no value.
    /// </summary>
    public class AreaInfo
    {
        public double Area { get; set; } = -1;
        public double Height { get; set; } = -1;
        public double BaselineCorrectedArea { get; set; } = -1;
        public double NormalizedBaselineCorrectedArea { get; set; } = -1;
    }

    /// <summary>
    /// One entry of Analyzer2: a Channel holds one transition's traces from every loaded file, a
    /// Target is a compound's integration window integrated on the channels it is linked to, and
    /// a Reference is a library entry whose name labels the channels it matches. Two entries are
    /// equal when kind, name, transition and window are equal; the hash uses only kind and
    /// transition, which do not change while an entry sits in a set.
    /// </summary>
    public class IntegrationTarget : INotifyPropertyChanged, IEquatable<IntegrationTarget>
    {
        private readonly Analyzer2 analyzer;

        public event PropertyChangedEventHandler PropertyChanged;

        private string compoundName;
        public string CompoundName
        {
            get { return compoundName; }
            set
            {
                if (compoundName != value) { compoundName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompoundName))); }
            }
        }
        public Transition Transition { get; private set; }
        public string TransitionPolarity => Transition.PolarityString;
        public string Formula { get; set; } = "";
        public string MS2Formula { get; set; } = "";
        public MS2FormulaType MS2FormulaType { get; set; } = MS2FormulaType.NotDefined;
        public string tagString { get; set; } = "";
        public IntegrationTargetType TargetType { get; private set; }
        public TransitionTolerance Tolerance { get; set; }
        public int DepthOfDeisotoping { get; set; } = Constants.DepthOfDeisotoping;
        public bool IsSelected { get; set; }

        private bool isInternalStandard;
        public bool IsInternalStandard
        {
            get { return isInternalStandard; }
            set
            {
                if (isInternalStandard != value) { isInternalStandard = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInternalStandard))); }
            }
        }
        public TimeWindow IntegrationTimeWindow { get; private set; }

        public List<DataFile> DataFiles { get; private set; }
        /// <summary>
        /// A key for every file in DataFiles; the value is null where the file has no trace of
        /// this transition.
        /// </summary>
        public Dictionary<DataFile, List<SingleTrace>> TargetTraces { get; private set; }
        public bool HasTraceData => TargetTraces.Values.Any(traces => traces != null && traces.Count > 0);

        public List<IntegrationTarget> RelatedTargets { get; private set; }
        public bool HasRelatedReferences => RelatedTargets.Any(item => item.TargetType == IntegrationTargetType.Reference);
        public string RelatedReferencesString => string.Join(" ", RelatedTargets.Where(item => item.TargetType == IntegrationTargetType.Reference).Select(item => item.CompoundName));

        /// <summary>
        /// Keyed by the channel whose traces were integrated (a channel keys itself), then by
        /// file; one AreaInfo per trace of TargetTraces[file], at the same index.
        /// </summary>
        public Dictionary<IntegrationTarget, Dictionary<DataFile, List<AreaInfo>>> AreasOfRegionOfInterests { get; private set; }

        /// <summary>
        /// Lighter entries whose isotopes fall on this channel, with their factors.
        /// </summary>
        public Dictionary<IntegrationTarget, double> DeisotopedByTargets { get; private set; }
        /// <summary>
        /// Heavier entries that this channel's isotopes fall on, with their factors.
        /// </summary>
        public Dictionary<IntegrationTarget, double> DeisotopeTargets { get; private set; }

        public CalibrationCurve CalibrationCurve { get; private set; }
        public IntegrationTarget NormalizedByTarget { get; set; }

        public IntegrationTarget(string compoundName, Transition transition, double startTime, double endTime, IntegrationTargetType targetType, Analyzer2 analyzer, TransitionTolerance tolerance = null)
        {
            this.compoundName = compoundName;
            this.Transition = transition;
            this.TargetType = targetType;
            this.analyzer = analyzer;
            this.Tolerance = tolerance ?? new TransitionTolerance();
            this.IntegrationTimeWindow = new TimeWindow { start = startTime, end = endTime };

            DataFiles = new List<DataFile>();
            TargetTraces = new Dictionary<DataFile, List<SingleTrace>>();
            RelatedTargets = new List<IntegrationTarget>();
            AreasOfRegionOfInterests = new Dictionary<IntegrationTarget, Dictionary<DataFile, List<AreaInfo>>>();
            DeisotopedByTargets = new Dictionary<IntegrationTarget, double>();
            DeisotopeTargets = new Dictionary<IntegrationTarget, double>();
            CalibrationCurve = new CalibrationCurve();
        }

        public bool Equals(IntegrationTarget other)
        {
            return other != null && TargetType == other.TargetType && CompoundName == other.CompoundName
                && Transition.Equals(other.Transition) && IntegrationTimeWindow.Equals(other.IntegrationTimeWindow);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IntegrationTarget);
        }

        public override int GetHashCode()
        {
            return TargetType.GetHashCode() ^ Transition.GetHashCode();
        }

        public void AddDataFile(DataFile df)
        {
            if (!DataFiles.Contains(df)) DataFiles.Add(df);
            var traces = df.SelectTracesWithTolerance(Transition, Tolerance).Select(i => df.Traces[i]).ToList();
            TargetTraces[df] = traces.Count > 0 ? traces : null;
            foreach (var trace in traces.Where(trace => !trace.Targets.Contains(this)))
            {
                trace.Targets.Add(this);
            }
            // Channels add themselves to the file's channel list.
            if (TargetType == IntegrationTargetType.Channel && !df.Channels.Contains(this)) df.Channels.Add(this);
            CalculateAreaForDataFile(df);
        }

        /// <summary>
        /// Returns true once the file is gone, also when it never was there.
        /// </summary>
        public bool RemoveDataFile(DataFile df)
        {
            DataFiles.RemoveAll(item => item.Equals(df));
            TargetTraces.Remove(df);
            foreach (var areas in AreasOfRegionOfInterests.Values)
            {
                areas.Remove(df);
            }
            df.Channels.RemoveAll(item => ReferenceEquals(item, this));
            foreach (var trace in df.Traces)
            {
                trace.Targets.Remove(this);
            }
            return true;
        }

        /// <summary>
        /// Links each other entry whose transition is similar under tolerance (null: this entry's
        /// own Tolerance), once. With register the link is also recorded on the other entry.
        /// </summary>
        public void AddRelatedTargetsWithTargets(IEnumerable<IntegrationTarget> targets, bool recursively, TransitionTolerance tolerance, bool register)
        {
            foreach (var target in targets.Where(item => !ReferenceEquals(item, this) && item.Transition.IsSimilarTo(Transition, tolerance ?? Tolerance)).ToList())
            {
                Link(target, register);
                if (recursively)
                {
                    foreach (var related in target.RelatedTargets.Where(item => !ReferenceEquals(item, this)).ToList()) Link(related, register);
                }
            }
        }

        private void Link(IntegrationTarget target, bool register)
        {
            if (!RelatedTargets.Contains(target)) RelatedTargets.Add(target);
            if (register && !target.RelatedTargets.Contains(this)) target.RelatedTargets.Add(this);
        }

        public void CalculateAreaForAllDataFiles()
        {
            CalculateAreas(null);
        }

        public void CalculateAreaForDataFile(DataFile df)
        {
            CalculateAreas(df);
        }

        /// <summary>
        /// Integrates the traces of this channel, or of a target's related channels, over this
        /// entry's window (corrected times), for one file or, with null, for all.
        /// </summary>
        private void CalculateAreas(DataFile only)
        {
            var channels = TargetType == IntegrationTargetType.Channel ? new List<IntegrationTarget> { this }
                : RelatedTargets.Where(item => item.TargetType == IntegrationTargetType.Channel).ToList();
            foreach (var channel in channels)
            {
                if (!AreasOfRegionOfInterests.TryGetValue(channel, out var areas))
                {
                    areas = new Dictionary<DataFile, List<AreaInfo>>();
                    AreasOfRegionOfInterests[channel] = areas;
                }
                foreach (var df in channel.DataFiles.Where(item => only == null || item.Equals(only)))
                {
                    areas[df] = (channel.TargetTraces[df] ?? new List<SingleTrace>()).Select(trace =>
                    {
                        var result = trace.Integrate(IntegrationTimeWindow.start, IntegrationTimeWindow.end);
                        return new AreaInfo { Area = result[0], Height = result[1], BaselineCorrectedArea = result[2] };
                    }).ToList();
                }
            }
            // Each file's TotalArea stays the sum of its channels' areas.
            if (TargetType == IntegrationTargetType.Channel)
            {
                foreach (var df in DataFiles.Where(item => only == null || item.Equals(only)))
                {
                    df.CalculateTotalArea();
                }
            }
            UpdateNormalizedAreas();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AreasOfRegionOfInterests)));
        }

        /// <summary>
        /// The baseline-corrected area of this entry in a file, summed over its channels' traces.
        /// </summary>
        private double BaselineCorrectedAreaIn(DataFile df)
        {
            return AreasOfRegionOfInterests.Values.Where(areas => areas.ContainsKey(df)).SelectMany(areas => areas[df]).Sum(area => area.BaselineCorrectedArea);
        }

        public void SetNormalizedByTarget(IntegrationTarget istd)
        {
            NormalizedByTarget = istd;
            UpdateNormalizedAreas();
        }

        private void UpdateNormalizedAreas()
        {
            foreach (var areas in AreasOfRegionOfInterests.Values)
            {
                foreach (var pair in areas)
                {
                    double istdArea = NormalizedByTarget == null ? -1 : NormalizedByTarget.BaselineCorrectedAreaIn(pair.Key);
                    foreach (var area in pair.Value)
                    {
                        area.NormalizedBaselineCorrectedArea = istdArea > 0 ? area.BaselineCorrectedArea / istdArea : -1;
                    }
                }
            }
        }

        /// <summary>
        /// One point (Level, area) for each of the analyzer's standards with a Level above 0.
        /// </summary>
        public void UpdateClibrationCurve()
        {
            CalibrationCurve = new CalibrationCurve();
            if (analyzer == null) return;
            CalibrationCurve.AddCalibrationPoints(analyzer.DataFiles
                .Where(df => df.DataFileType == DataFileType.Standard && df.Level > 0)
                .Select(df => new Tuple<double, double>(df.Level, BaselineCorrectedAreaIn(df))).ToList());
        }

        /// <summary>
        /// Called on the heavier channel for a lighter one; records the isotope factor on both
        /// when it is above 0.
        /// </summary>
        public void AddDeisotopedByTarget(IntegrationTarget lighter, DeisotopeStrategy strategy, double tolerance_Q1, double tolerance_Q3)
        {
            double factor = IsotopeFactor(lighter, strategy, tolerance_Q1 + Constants.Q1Tolerance, tolerance_Q3 + Constants.Q3Tolerance);
            if (factor > 0)
            {
                DeisotopedByTargets[lighter] = factor;
                lighter.DeisotopeTargets[this] = factor;
            }
        }

        /// <summary>
        /// The share of the lighter channel's compound that falls on this channel, following
        /// Target.IsotopeEffectToTarget; the formulas come from the lighter channel's references.
        /// </summary>
        private double IsotopeFactor(IntegrationTarget lighter, DeisotopeStrategy strategy, double toleranceQ1, double toleranceQ3)
        {
            if (Transition.Polarity != lighter.Transition.Polarity) return 0;
            if (Math.Abs(Transition.CE - lighter.Transition.CE) > Constants.CETolerance) return 0;
            double diffQ1 = Transition.Q1 - lighter.Transition.Q1;
            double diffQ3 = Transition.Q3 - lighter.Transition.Q3;
            int stepQ1 = (int)Math.Round(diffQ1, 0, MidpointRounding.AwayFromZero);
            int stepQ3 = (int)Math.Round(diffQ3, 0, MidpointRounding.AwayFromZero);
            if (stepQ1 < 1 || stepQ1 > DepthOfDeisotoping || stepQ3 < 0) return 0;
            if (Math.Abs(diffQ1 - stepQ1) > toleranceQ1 || Math.Abs(diffQ3 - stepQ3) > toleranceQ3) return 0;

            var ratios = lighter.RelatedTargets
                .Where(item => item.TargetType == IntegrationTargetType.Reference && item.Formula != "" && item.MS2Formula != "" && item.MS2FormulaType != MS2FormulaType.NotDefined)
                .Select(item => Isotope.iRatio(item.Formula, item.MS2Formula, item.MS2FormulaType, DepthOfDeisotoping, stepQ1, stepQ3)).ToList();
            if (ratios.Count == 0) return 0;
            return strategy == DeisotopeStrategy.Aggressive ? ratios.Max() : ratios.Min();
        }

        /// <summary>
        /// Subtracts factor times each lighter channel's traces from this channel's traces in
        /// every file where both have traces, then recomputes this channel's areas.
        /// </summary>
        public void Deisotope(DeisotopeStrategy strategy)
        {
            foreach (var pair in DeisotopedByTargets)
            {
                foreach (var df in DataFiles)
                {
                    if (TargetTraces[df] == null || !pair.Key.TargetTraces.TryGetValue(df, out var lighterTraces) || lighterTraces == null) continue;
                    foreach (var trace in TargetTraces[df])
                    {
                        foreach (var lighterTrace in lighterTraces)
                        {
                            trace.TraceData.Subtract(lighterTrace.TraceData, pair.Value, -1.0, -1.0);
                        }
                    }
                }
            }
            CalculateAreaForAllDataFiles();
        }

        /// <summary>
        /// One trace whose data is the average of this entry's traces over all files; the caller
        /// sets its owner.
        /// </summary>
        public SingleTrace GetAveravedChrom()
        {
            var traceData = TraceData.Average(TargetTraces.Values.Where(traces => traces != null).SelectMany(traces => traces).Select(trace => trace.TraceData).ToList());
            return new SingleTrace(Transition, traceData, null);
        }

        /// <summary>
        /// The degree-th derivative dI/dt of a trace, on the same times: central differences
        /// inside, one-sided at both ends.
        /// </summary>
        public static SingleTrace GetDifferentiatedChrom(SingleTrace trace, int degree)
        {
            double[] time = trace.Time;
            double[] intensity = trace.Intensity;
            for (int d = 0; d < degree; d++)
            {
                var derivative = new double[time.Length];
                for (int i = 0; i < time.Length; i++)
                {
                    int before = Math.Max(i - 1, 0);
                    int after = Math.Min(i + 1, time.Length - 1);
                    derivative[i] = after > before ? (intensity[after] - intensity[before]) / (time[after] - time[before]) : 0;
                }
                intensity = derivative;
            }
            var traceData = new TraceData(time.Length) { Time = (double[])time.Clone(), Intensity = intensity, OriginalIntensity = intensity };
            return new SingleTrace(trace.Transition, traceData, trace.Owner);
        }

        /// <summary>
        /// Per file, the regions of its traces above threshold, in corrected time.
        /// </summary>
        public Dictionary<DataFile, List<KeyValuePair<double, double>>> FindRegionsAboveIntensityThreshold(double threshold, double widthfactor)
        {
            return TargetTraces.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value
                .SelectMany(trace => trace.FindRegionsAboveIntensityThreshold(threshold, widthfactor))
                .Select(region => new KeyValuePair<double, double>(Points.Lerp(region.Key, pair.Key.RetentionTimeAnchorPoints, true), Points.Lerp(region.Value, pair.Key.RetentionTimeAnchorPoints, true)))
                .ToList());
        }
    }
}
