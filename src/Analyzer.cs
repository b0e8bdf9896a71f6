/*
 * Holds the data files and targets of one analysis and keeps the two cross-linked: adding either
 * side registers it with every existing counterpart, and clearing empties the dependent per-file
 * results. Processing runs as resolving traces, finding isotope effects between targets,
 * subtracting those effects from the traces, and calculating areas. Three flags record which
 * results are current and are reset whenever an input change makes them stale. ResultText then
 * writes one tab-separated row per target and data file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Traces
{
    /// <summary>
    /// The analyzer is the top-level wrapper around the analysis code.  
    /// The code abstracts the files and analytes for easy processing.
    /// </summary>
    public class Analyzer
    {
        /// <summary>
        /// Files added through AddDataFile are also registered with each target already present,
        /// and targets added later receive them through AddTarget.
        /// </summary>
        public List<DataFile> DataFiles {get;set; }
        public List<Target> Targets {get;set;}
        /// <summary>
        /// Set only by CalculateAllAreas; cleared when files or targets are added or cleared, by
        /// ClearAllAreas, by ResolveAllIsotopeEffects and by RewindToOriginal.
        /// </summary>
        public bool AreasAreCalculated { get; set; }
        public bool TargetsAreResolved { get; set; }
        /// <summary>
        /// Set by DeisotopeAllTargets; cleared by RewindToOriginal, ClearDataFiles and
        /// ClearTargets.
        /// </summary>
        public bool IsDeisotoped { get; set; }
        public Experiment Experiment;

        public Analyzer()
        {
            this.DataFiles = new List<DataFile>();
            this.Targets = new List<Target>();
            this.AreasAreCalculated = false;
            this.TargetsAreResolved = false;
            this.IsDeisotoped = false;
            this.Experiment = new Experiment();
        }

        public void AddDataFile(DataFile datafile)
        {
            // Each existing target gets the file before it joins DataFiles, so a target added
            // later picks it up through AddTarget instead and no target receives it twice.
            if (this.Targets.Count > 0)
            {
                foreach (var target in this.Targets)
                {
                    target.AddDataFile(datafile);
                }
            }

            DataFiles.Add(datafile);
            // New input makes earlier resolving and areas stale, while IsDeisotoped keeps its
            // value.
            this.TargetsAreResolved = false;
            this.AreasAreCalculated = false;
        }

        public void AddDataFile(List<DataFile> datafiles)
        {
            if (this.Targets.Count > 0)
            {
                foreach (var target in this.Targets)
                {
                    // Every target receives all the new files in list order, matching the order in
                    // which they are appended to DataFiles below.
                    foreach (var datafile in datafiles)
                    {
                        target.AddDataFile(datafile);
                    }
                }
            }

            this.DataFiles.AddRange(datafiles);

            this.TargetsAreResolved = false;
            this.AreasAreCalculated = false;
        }

        public void ClearDataFiles()
        {
            this.DataFiles.Clear();
            foreach (var target in this.Targets)
            {
                // Targets remain, but their file lists, areas and traces are emptied, so they hold
                // no per-file results until files are added again.
                target.DataFiles.Clear();
                target.Areas.Clear();
                target.Traces.Clear();

            }
            this.AreasAreCalculated = false;
            this.TargetsAreResolved = false;
            this.IsDeisotoped = false;
        }

        public void AddTarget(Target target)
        {
            if (this.DataFiles.Count > 0)
            {
                foreach (var datafile in this.DataFiles)
                {
                    target.AddDataFile(datafile);
                }
            }

            this.Targets.Add(target);
            this.TargetsAreResolved = false;
            this.AreasAreCalculated = false;
        }

        public void AddTarget(List<Target> targets)
        {
            if (this.DataFiles.Count > 0)
            {
                foreach (var target in targets)
                {
                    foreach (var datafile in this.DataFiles)
                    {
                        target.AddDataFile(datafile);
                    }
                }
            }

            this.Targets.AddRange(targets);

            this.TargetsAreResolved = false;
            this.AreasAreCalculated = false;
        }

        public void ClearTargets()
        {
            // Only the target list is emptied; loaded data files and their traces are kept.
            this.Targets.Clear();
            this.AreasAreCalculated = false;
            this.TargetsAreResolved = false;
            this.IsDeisotoped = false;
        }


        /// <summary>
        /// Calculates the area for all Targets, in all samples.
        /// </summary>

        public void CalculateAllAreas()
        {
            // The totals on every data file are zeroed before any target computes its areas.
            Parallel.ForEach(this.DataFiles, (df) =>
            {
                df.TotalArea = 0.0;
            });

            foreach (var target in this.Targets)
            {
                target.CalculateAreaForAllSamples();
            }

            this.AreasAreCalculated = true;
        }

        public void ClearAllAreas()
        {
            Parallel.ForEach(Targets, target =>
            {
                target.ClearAreaForAllSamples();
            });

            this.AreasAreCalculated = false;
        }

        public void ResolveAllTargets()
        {
            // The same sort runs before isotope effects and deisotoping, so all three steps see
            // targets in one order.
            this.Targets.Sort();

            foreach (var target in this.Targets)
            {
                target.ResolveTraces();
            }

            this.TargetsAreResolved = true;
        }

        /// <summary>
        /// Finds the isotope effects for the Targets
        /// </summary>
        /// 
        public void ResolveAllIsotopeEffects()
        {
            this.Targets.Sort();

            // Each iteration assigns only its own target's DeisotopeTargets dictionary and reads
            // the others' transitions.
            Parallel.For(0, this.Targets.Count, (i) =>
            {
                // reset the IsotopeEffectTargets and replace them with new ones
                Targets[i].DeisotopeTargets = new Dictionary<Target, double>();

                // Since the Targets are sorted,  only the targets
                // after the current one needs to be evaluated.
                for (int j = i + 1; j < Targets.Count; j++)
                {
                    // The early break relies on the sort leaving Q1 ascending; for example, with
                    // Targets[i] at Q1 100, DepthOfDeisotoping 2 and Q1Tolerance 0.5, the scan
                    // stops at the first later target whose Q1 exceeds 102.5.
                    if (Targets[i].Transition.Q1 < (Targets[j].Transition.Q1 - Targets[i].DepthOfDeisotoping - Constants.Q1Tolerance))
                    {
                        // There won't be interference from targets higher than the i'th one. So we break.
                        break;
                    }
                    else
                    {
                        // find the isotope effects (positive if Targets[i] has effect on Targets[j])
                        double effect = Targets[i].IsotopeEffectToTarget(Targets[j]);
                        // Only positive effects are stored, keyed by the target that receives
                        // them, so DeisotopeAllTargets later subtracts exactly these pairs.
                        if (effect > 0.0)
                        {
                            Targets[i].DeisotopeTargets.Add(Targets[j], effect);
                        }
                    }
                }
            });

            this.AreasAreCalculated = false;
        }

        /// <summary>
        /// Restores the traces to the original (undeisotoped) state
        /// Actually, we only need to rewind the actual target traces.
        /// All other traces will be recalculated as needed.
        /// </summary>

        public void RewindToOriginal()
        {
            // Every trace of every data file is rewound, so all trace data returns to its original
            // state and areas must then be recalculated.
            Parallel.ForEach(DataFiles, (datafile) =>
            {
                foreach (var singleTrace in datafile.Traces)
                {
                    singleTrace.TraceData.RewindToOriginal();
                }
            });

            this.AreasAreCalculated = false;
            this.IsDeisotoped = false;

        }
 
        /// <summary>
        /// Performs deisotoping of targets in all samples.
        /// </summary>

        public void DeisotopeAllTargets()
        {
            this.Targets.Sort();
          
            foreach (var target in this.Targets)
            {
                // Targets are walked in sorted order, one at a time, so a target's traces have
                // already had earlier targets' effects subtracted before they are subtracted from
                // later targets.
                Parallel.ForEach(target.DeisotopeTargets, (pair) =>
                {
                    // Trace index i pairs the two targets' traces for the same data file, and
                    // files where either trace is null are skipped.
                    Parallel.For(0, pair.Key.Traces.Count, (i) =>  
                    {
                        if ((pair.Key.Traces[i] != null) && target.Traces[i] != null)
                        {
                            pair.Key.Traces[i].TraceData.Subtract(target.Traces[i].TraceData, pair.Value, -1.0, -1.0);
                        }
                    });
                });
            }


            this.IsDeisotoped = true;

        }

        /// <summary>
        /// Count the total number of deisotoping that occurred in this experiment
        /// </summary>
        /// <returns></returns>
        public int CountDeisotopingNumbers()
        {
            // Sums the stored pairs over all targets, so the result reflects the most recent
            // ResolveAllIsotopeEffects run.
            var count = 0;
            foreach (var target in Targets)
            {
                count += target.DeisotopeTargets.Count();
            }

            return count;
        }



        public string ResultText
        {
            get
            {
                StringBuilder stringBuilder = new StringBuilder("");

                stringBuilder.Append("IsDeisotoped\t");
                stringBuilder.Append("Sample\t");
                stringBuilder.Append("Metabolite\t");
                stringBuilder.Append("Q1\t");
                stringBuilder.Append("Q3\t");
                stringBuilder.Append("CE\t");
                stringBuilder.Append("Area\t");
                stringBuilder.Append("TotalArea\t");
                stringBuilder.AppendLine("Fraction(ppm)");

                // The header line has nine columns, and each row below writes the same nine fields
                // in that order.
                foreach (var target in Targets)
                {
                    // Targets with no trace data produce no rows at all.
                    if (!target.HasTraceData)
                        continue;

                    // Areas is indexed in step with target.DataFiles, giving one row per data file
                    // registered with this target.
                    for (int i = 0; i < target.DataFiles.Count; i++)
                    {
                        if (this.IsDeisotoped)
                            stringBuilder.Append("Deisotoped\t");
                        else
                            stringBuilder.Append("NotDeisotoped\t");

                        stringBuilder.Append(target.DataFiles[i].SampleName + "\t");
                        stringBuilder.Append(target.CompoundName + "\t");
                        stringBuilder.Append(target.Transition.Q1.ToString() + "\t");
                        stringBuilder.Append(target.Transition.Q3.ToString() + "\t");
                        // A negative collision energy is printed as n.a.
                        if (target.Transition.CE < 0)
                            stringBuilder.Append("n.a.\t");
                        else
                            stringBuilder.Append(target.Transition.CE.ToString() + "\t");

                        // A negative area is printed as NA here and also in the fraction column.
                        if (target.Areas[i] >= 0)
                            stringBuilder.Append(target.Areas[i].ToString() + "\t");
                        else
                            stringBuilder.Append("NA\t");

                        stringBuilder.Append(target.DataFiles[i].TotalArea.ToString() + "\t");

                        // Fraction is the area in parts per million of the file's total; for
                        // example, area 50 with TotalArea 1,000,000 gives 50, while a TotalArea of
                        // 0 gives Infinity, or NaN when the area is also 0.
                        if (target.Areas[i] >= 0)
                            stringBuilder.AppendLine((1e6 * target.Areas[i] / target.DataFiles[i].TotalArea).ToString());
                        else
                            stringBuilder.AppendLine("NA");
                    }

                }

                return stringBuilder.ToString();
            }
        }

    }
}
