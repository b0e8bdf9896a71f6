/*
 * Models one data file: vendor and file metadata dictionaries, its traces, the integration
 * channels that refer to it, and retention-time anchors that map original times to corrected
 * times. Traces can be looked up by transition three ways: an exact linear scan, a tolerance-based
 * linear scan, or a binary search on Q1 that needs Traces ordered by ascending Q1. Each anchor
 * edit rebuilds the inverted anchor map so it matches the forward map. DataFileType and Level
 * raise PropertyChanged when their stored values change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Traces.Utility;

namespace Traces
{
    /// <summary>
    /// Fixed constants: an identifier marker, an end marker, a four-byte version and the names of
    /// eight sections, in order.
    /// </summary>
    public class DataFileInfo //头文件
    {
        public readonly string IdentifierString = "_traces_";
        public readonly string EndOfFileString = "_secart_";
        public readonly Byte[] Version = new Byte[4] { 1, 0, 0, 0 };
        // describe, each one must have.
        public readonly string[] SectionDesctiption = new string[] { "[0]Header", "[1]Descriptions", "[2]VenderInfo", "[3]FileInfo", "[4]Transitions", "[5]Chromatograms", "[6]Checksum", "[7]EOF" };

        public DataFileInfo()
        {
        }
    }

    // 每个数据文件对应一个
    public class DataFile:IEquatable<DataFile>,System.ComponentModel.INotifyPropertyChanged
    {
        public Dictionary<string, string> VenderInfo;
        public Dictionary<string, string> FileInfo;

        public string GUID = string.Empty;

        /// <summary>
        /// Reads and writes the "SampleName" entry of FileInfo. A missing entry reads as an empty
        /// string, and the setter adds the entry or replaces it.
        /// </summary>
        public string SampleName
        {
            get
            {
                if (FileInfo.ContainsKey("SampleName"))
                {
                    return FileInfo["SampleName"];
                }
                else
                {
                    return "";
                }
            }
            set
            {
                if (FileInfo.ContainsKey("SampleName"))
                {
                    FileInfo["SampleName"] = value;
                }
                else
                {
                    FileInfo.Add("SampleName", value);
                }
            }
        }
        /// <summary>
        /// Same pattern as SampleName, but for the "FileName" entry of FileInfo.
        /// </summary>
        public string FileName
        {
            get
            {
                if (FileInfo.ContainsKey("FileName"))
                {
                    return FileInfo["FileName"];
                }
                else
                {
                    return "";
                }
            }
            set
            {
                if (FileInfo.ContainsKey("FileName"))
                {
                    FileInfo["FileName"] = value;
                }
                else
                {
                    FileInfo.Add("FileName", value);
                }
            }
        }

        public List<IntegrationTarget> Channels; // 所有已有通道，通道自己管理和新增自己


        public List<SingleTrace> Traces{get; private set;}

        /// <summary>
        /// Maps each anchor's original time to the channel it came from; the keys match those of
        /// RetentionTimeAnchorPoints.
        /// </summary>
        public SortedDictionary<double, IntegrationTarget> RetentionTimeAnchorSourceTraces { get; private set; }
        /// <summary>
        /// Maps original time to corrected time.
        /// </summary>
        public SortedDictionary<double, double> RetentionTimeAnchorPoints { get; private set; }
        /// <summary>
        /// Maps corrected time back to original time. It stays null until the first add, refine or
        /// remove of an anchor.
        /// </summary>
        public SortedDictionary<double,double> RetentionTimeAnchorPoints_Inverted { get; private set; }

        public Dictionary<Transition, List<SingleTrace>> TransitionToTracesDict { get; private set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        DataFileType dataFileType = DataFileType.Unknown;
        public DataFileType DataFileType
        {
            get => dataFileType;
            set
            {
                if (value != dataFileType)
                {
                    dataFileType = value;
                    // DataFileTypeShortString is derived from the type, so a change is announced
                    // for both properties.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DataFileType)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DataFileTypeShortString)));
                }
            }
        }
        /// <summary>
        /// Short label for the type; the Standard and QC labels end with a colon, the others do
        /// not.
        /// </summary>
        public string DataFileTypeShortString
        {
            get
            {
                switch (dataFileType)
                {
                    case DataFileType.Standard:
                        return "STD:";

                    case DataFileType.QC:
                        return "QC:";
                    case DataFileType.Blank:
                        return "Blank";
                    case DataFileType.Unknown:
                        return "Unknown";
                    default:
                        return "";
                }
            }
        }

        public HashSet<string> Tags;

        private double level = 0;
        public double Level
        {
            get => level;
            set
            {
                // Positive values are stored, and zero or negative values reset Level to 0. A
                // notification fires only when the stored value actually changes: with level 5,
                // setting -2 stores 0 and notifies, and setting -2 again does nothing.
                if (value > 0 && value != level)
                {
                    level = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Level)));
                }
                // if the value in an illegal value 0, 负数
                else if (value <= 0 && level != 0)
                {
                    level = 0;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Level)));
                }
            }
        }
        public double TotalArea;

        /// <summary>
        /// RetentionTimeAnchorPoints_Inverted is not created here.
        /// </summary>
        public DataFile()
        {
            VenderInfo = new Dictionary<string, string>();
            FileInfo = new Dictionary<string, string>();

            this.Traces = new List<SingleTrace>();

            RetentionTimeAnchorSourceTraces = new SortedDictionary<double, IntegrationTarget>();
            RetentionTimeAnchorPoints = new SortedDictionary<double, double>();

            TotalArea = 0;

            Channels = new List<IntegrationTarget>();
            Tags = new HashSet<string>();
        }

        public void SetTraces(List<SingleTrace> traces)
        {
            // Stores the caller's list itself, so later changes the caller makes to that list show
            // up here.
            this.Traces = traces;
        }
        public void SortTraces() // 重新排序
        {
            this.Traces.Sort();
        }

        /// <summary>
        /// Resets TotalArea first so repeated calls do not accumulate. It then sums the areas of
        /// every region each channel holds for this file, skipping null or empty region lists.
        /// </summary>
        public double CalculateTotalArea()
        {
            TotalArea = 0;

            foreach (IntegrationTarget item in Channels)
            {
                var aor = item.AreasOfRegionOfInterests[item][this];
                if(aor != null && aor.Count > 0)
                    TotalArea += aor.Select(areaInfo => areaInfo.Area).Sum();
            }

            return TotalArea;
        }

        /// <summary>
        /// Sums the whole-trace areas of the traces each channel maps to this file. Channels with
        /// no traces add 0, and the result is returned without being stored in TotalArea.
        /// </summary>
        public double GetTotalSignal()
        {
            double sum = 0;
            if(Channels?.Count > 0)
            {
                foreach (var item in Channels)
                {
                    if (item.TargetTraces?.Count > 0)
                    {
                        var traces = item.TargetTraces[this];
                        sum += traces?.Select(singleTrace => singleTrace.TotalArea).Sum() ?? 0;
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Indices of traces whose transition is exactly equal, in ascending order.
        /// </summary>
        public List<int> SelectTraces(Transition transition)
        {
            List<int> idxList = new List<int>();
            for (int i = 0; i < this.Traces.Count; i++)
            {
                if (this.Traces[i].Transition.Equals(transition))
                {
                    idxList.Add(i);
                }
            }
            return idxList;
        }

        public List<int> SelectTracesWithTolerance(Transition transition, TransitionTolerance tolerance = null)
        {
            List<int> idxList = new List<int>();

            // A null tolerance is replaced by a default TransitionTolerance.
            if(tolerance == null)
            {
                tolerance = new TransitionTolerance();
            }

            for (int i = 0; i < this.Traces.Count; i++)
            {
                if (this.Traces[i].Transition.IsSimilarTo(transition, tolerance, true))
                {
                    idxList.Add(i);
                }
            }
            return idxList;
        }

        /// <summary>
        /// Binary-searches Traces on Q1 to find a start index, then scans both ways while Q1 stays
        /// within ±tolerance.Q1, keeping the traces that IsSimilarTo accepts. This requires Traces
        /// sorted by ascending Q1; otherwise the scans can stop early and miss matches.
        /// </summary>
        public List<int> FindClosestTraces(Transition transition, TransitionTolerance tolerance = null)
        {
            if (tolerance == null)
            {
                tolerance = new TransitionTolerance();
            }

            var tQ1 = tolerance.Q1;
            var tQ3 = tolerance.Q3;
            var tCE = tolerance.CE;

            int start = 0;
            int end = this.Traces.Count - 1;

            int midIndex;
            List<int> idxList = new List<int>();

            // 二分法查找 匹配Q1 符合容差中间位置的...
            while (true)
            {
                midIndex = (start + end) / 2;
                
                if(start == midIndex)
                {
                    double diff1 = transition.Q1 - this.Traces[start].Transition.Q1;
                    double diff2 = this.Traces[end].Transition.Q1 - transition.Q1;
                    if(diff1 <= diff2)
                    {
                        midIndex = start;
                    }
                    else
                    {
                        midIndex = end;
                    }
                    break;
                }

                // An exact Q1 hit ends the search early at that index.
                if (this.Traces[midIndex].Transition.Q1 == transition.Q1)
                {
                    break;
                }
                else if (this.Traces[midIndex].Transition.Q1 > transition.Q1)
                {
                    end = midIndex;
                }
                else if (this.Traces[midIndex].Transition.Q1 < transition.Q1)
                {
                    start = midIndex;
                }
            }

            // 向前查找，Q1符合范围内，记住i
            for (int i = midIndex; i < this.Traces.Count; i++)
            {
                if (this.Traces[i].Transition.Q1 >= transition.Q1 - tQ1 
                    && this.Traces[i].Transition.Q1 <= transition.Q1 + tQ1)
                {
                    if (this.Traces[i].Transition.IsSimilarTo(transition, tolerance, true))
                    {
                        idxList.Add(i);
                    }
                }
                else
                {
                    break;
                }
            }

            // Scans downward from just below midIndex, so midIndex is not tested twice.
            for (int i = midIndex-1; i >=0 ; i--)
            {
                if (this.Traces[i].Transition.Q1 >= transition.Q1 - tQ1
                    && this.Traces[i].Transition.Q1 <= transition.Q1 + tQ1)
                {
                    if (this.Traces[i].Transition.IsSimilarTo(transition, tolerance, true))
                    {
                        idxList.Add(i);
                    }
                }
                else
                {
                    break;
                }
            }

            // The downward scan appends indices in descending order, so the list is sorted to
            // return them ascending.
            idxList.Sort();

            return idxList;
        }

        public void AddRetentionTimeAnchor(IntegrationTarget channel, double originalTime, double correctedTime)
        {
            RetentionTimeAnchorSourceTraces[originalTime] = channel;
            RetentionTimeAnchorPoints[originalTime] = correctedTime;
            // The inverted map swaps keys and values, so two anchors with the same corrected time
            // make ToDictionary throw an ArgumentException. Adding at an existing original time
            // replaces that anchor.
            RetentionTimeAnchorPoints_Inverted = new SortedDictionary<double, double>(RetentionTimeAnchorPoints.ToDictionary(item => item.Value, item => item.Key));
        }
        /// <summary>
        /// Changes only the corrected time and leaves the source channel alone. An original time
        /// not yet present becomes a new point with no source entry.
        /// </summary>
        public void RefineRetentionTimeAnchor(double originalTime, double correctedTime)
        {
            RetentionTimeAnchorPoints[originalTime] = correctedTime;
            RetentionTimeAnchorPoints_Inverted = new SortedDictionary<double, double>(RetentionTimeAnchorPoints.ToDictionary(item => item.Value, item => item.Key));
        }
        /// <summary>
        /// Removing a time that has no anchor changes nothing in either map.
        /// </summary>
        public void RemoveRetentionTimeAnchor(double time)
        {
            RetentionTimeAnchorSourceTraces.Remove(time);
            RetentionTimeAnchorPoints.Remove(time);
            RetentionTimeAnchorPoints_Inverted = new SortedDictionary<double, double>(RetentionTimeAnchorPoints.ToDictionary(item => item.Value, item => item.Key));
        }
        public void ClearRetentionTimeAnchors()
        {
            RetentionTimeAnchorSourceTraces.Clear();
            RetentionTimeAnchorPoints.Clear();
            // ?. is needed because the inverted map is still null if no anchor was ever edited.
            RetentionTimeAnchorPoints_Inverted?.Clear();
        }

        public bool Equals(DataFile other)
        {
            // When both files have GUIDs, they are compared directly. Otherwise the hash codes are
            // compared, and a file without a GUID uses object's default hash, so two GUID-less
            // instances normally match only when they are the same object.
            if (string.IsNullOrEmpty(GUID) || string.IsNullOrEmpty(other.GUID))
            {
                return GetHashCode() == other.GetHashCode();
            }
            else
            {
                return GUID.Equals(other.GUID);
            }
        }
        /// <summary>
        /// Kept consistent with Equals: the GUID hash when a GUID is set, otherwise the default
        /// object hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (string.IsNullOrEmpty(GUID))
            {
                return base.GetHashCode();
            }
            else
            {
                return GUID.GetHashCode();
            }
        }
    }



}
