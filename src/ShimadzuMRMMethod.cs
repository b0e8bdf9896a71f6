/*
 * Holds a list of Target objects loaded from a setting file and merges targets whose Q1 lies
 * within Constants.Q1Tolerance of the previous entry. LoadTargetsFromSettingFile appends and sorts
 * the list, and ReduceTargetsByQ1 then works on neighbouring entries in that sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces
{
    public class ShimadzuMRMMethod
    {
        public List<Target> Targets;

        public ShimadzuMRMMethod()
        {
            Targets = new List<Target>();
        }

        /// <summary>
        /// Imported targets are added to any already present, and the list is sorted by
        /// Target.CompareTo, which compares transitions. Returns false only when the importer
        /// returns null.
        /// </summary>
        public bool LoadTargetsFromSettingFile(string filename)
        {
            Target[] temp;
            if ((temp = TextFileHandler.TargetImporter.ImportTargets(filename)) != null)
            {
                Targets.AddRange(temp);
                Targets.Sort();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Needs a non-empty list, because Targets[0] is read. Walking backwards, it collects every
        /// target whose Q1 is within tolerance of its predecessor. At the first target that isn't,
        /// that target takes the mean Q1 of the collected ones, absorbs their names, and the
        /// collected entries are removed. Example with a tolerance of 0.1: A at 100.00, B at 100.05
        /// and C at 100.08 become one target named A / B / C with Q1 100.065. Always returns true.
        /// </summary>
        public bool ReduceTargetsByQ1()
        {
            double[] Q1diffs = new double[Targets.Count];
            List<double> larger_Q1 = new List<double>();
            List<int> larger_index = new List<int>();

            // The first entry holds Q1 itself rather than a difference, so it normally exceeds the
            // tolerance and closes any group that reaches the start of the list.
            Q1diffs[0] = Targets[0].Transition.Q1;
            for (int i = 1; i < Targets.Count; i++)
            {
                Q1diffs[i] = Targets[i].Transition.Q1 - Targets[i - 1].Transition.Q1;
            }

            for (int i = Targets.Count - 1; i >= 0; i--)
            {
                if (Q1diffs[i] <= Constants.Q1Tolerance)
                {
                    larger_Q1.Add(Targets[i].Transition.Q1);
                    larger_index.Add(i);
                }
                else
                {
                    if (larger_Q1.Count > 0)
                    {
                        Targets[i].Transition.Q1 = larger_Q1.Average();
                        for (int j = 0; j < larger_index.Count; j++)
                        {
                            // Indices were collected in descending order, so each removal leaves
                            // the next, smaller index valid. Each name is appended to its
                            // predecessor before that predecessor is itself folded in.
                            Targets[larger_index[j] - 1].CompoundName += " / " + Targets[larger_index[j]].CompoundName;
                            Targets.RemoveAt(larger_index[j]);
                        }
                        larger_Q1.Clear();
                        larger_index.Clear();
                    }
                }
            }

            return true;
        }
    }
}
