/*
 * Models a retention time correction point: an original time in one data file, the time it maps
 * to, and the transition channel it was measured on. LoadAnchorPointsFromStream reads the anchor
 * rows written by the second IntegrationTargetImporter.ExportTargets overload, using ReadHeader
 * for the column map and ReadAnchorPoint for each line, and removes duplicates. Loaded points
 * carry only OwnerID, so ResolveOwners has to run before Owner can be used. UpdateCorrectedTimes
 * then changes a point array in place, merging points that share a corrected time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Traces
{
    public class RetentionTimeAnchorPoint : IEquatable<RetentionTimeAnchorPoint>
    {
        /// <summary>
        /// Owner stays null after loading until ResolveOwners matches OwnerID against
        /// DataFile.GUID.
        /// </summary>
        public DataFile Owner;
        public string OwnerID;
        /// <summary>
        /// A loaded Channel has type Channel, with no analyzer and no tolerance.
        /// </summary>
        public IntegrationTarget Channel;
        public double OriginalTime;
        /// <summary>
        /// When loaded, CorrectedTime comes from the TransformedTime column.
        /// </summary>
        public double CorrectedTime;

        public RetentionTimeAnchorPoint(string ownerID, DataFile owner, IntegrationTarget channel, double originalTime, double correctedTime)
        {
            this.OwnerID = ownerID;
            this.Owner = owner;
            this.Channel = channel;
            this.OriginalTime = originalTime;
            this.CorrectedTime = correctedTime;
        }

        /// <summary>
        /// Copies the field values, so the new point's Owner and Channel refer to the same objects
        /// as the source point.
        /// </summary>
        public RetentionTimeAnchorPoint(RetentionTimeAnchorPoint retentionTimeAnchorPoint)
        {
            this.OwnerID = retentionTimeAnchorPoint.OwnerID;
            this.Owner = retentionTimeAnchorPoint.Owner;
            this.Channel = retentionTimeAnchorPoint.Channel;
            this.OriginalTime = retentionTimeAnchorPoint.OriginalTime;
            this.CorrectedTime = retentionTimeAnchorPoint.CorrectedTime;
        }

        /// <summary>
        /// Points with exactly equal CorrectedTime form one group, and each member's CorrectedTime
        /// becomes the mean OriginalTime of its group. Example: originals 5.0 and 5.4 both
        /// corrected to 5.2 end at 5.2, while a single point at original 7.0, corrected 7.1, ends
        /// at 7.0. The points in the array are changed in place.
        /// </summary>
        public static void UpdateCorrectedTimes(RetentionTimeAnchorPoint[] retentionTimeAnchorPoints)
        {
            // The groups are formed before any point is changed, so each group holds the points
            // as they were on entry.
            var groups = retentionTimeAnchorPoints.GroupBy(ap => ap.CorrectedTime).Select(group => group.ToList()).ToList();
            foreach(var correspondingPoints in groups)
            {
                var averageOriginalTime = correspondingPoints.Select(ap => ap.OriginalTime).Average();
                foreach(var point in correspondingPoints)
                {
                    point.CorrectedTime = averageOriginalTime;
                }
            }
        }

        /// <summary>
        /// Sets Owner only when exactly one data file has a matching GUID; zero or several matches
        /// leave Owner as it was. The input points are changed in place. The returned array holds
        /// those with a non-null Owner, so unmatched points that had no owner are left out.
        /// </summary>
        public static RetentionTimeAnchorPoint[] ResolveOwners(RetentionTimeAnchorPoint[] retentionTimeAnchorPoints, DataFile[] dataFiles)
        {
            foreach(var ap in retentionTimeAnchorPoints)
            {
                var owners = dataFiles.Where(df => df.GUID == ap.OwnerID).ToArray();
                if(owners != null)
                {
                    if(owners.Length == 1)
                    {
                        ap.Owner = owners.First();
                    }
                }
            }
            return retentionTimeAnchorPoints.Where(ap => ap.Owner != null).ToArray();
        }

        /// <summary>
        /// Returns null when the header lacks a column or when no point remains; otherwise it
        /// returns the distinct points in file order. Rows that aren't anchor points come back from
        /// ReadAnchorPoint as null and are skipped.
        /// </summary>
        public static RetentionTimeAnchorPoint[] LoadAnchorPointsFromStream(Stream stream)
        {
            List<RetentionTimeAnchorPoint> retentionTimeAnchorPoints = new List<RetentionTimeAnchorPoint>();

            using (StreamReader sr = new StreamReader(stream))
            {
                Dictionary<string, int> header;
                if ((header = RetentionTimeAnchorPoint.ReadHeader(sr)) != null)
                {
                    while (!sr.EndOfStream)
                    {
                        RetentionTimeAnchorPoint retentionTimeAnchorPoint = RetentionTimeAnchorPoint.ReadAnchorPoint(sr, header);
                        if (retentionTimeAnchorPoint != null)
                        {
                            retentionTimeAnchorPoints.Add(retentionTimeAnchorPoint);
                        }
                    }
                }
                else
                {
                    return null;
                }
            }

            // Distinct uses the Equals and GetHashCode below. Rows with the same data file and
            // both times equal therefore collapse into the first, even when their transitions
            // differ.
            retentionTimeAnchorPoints = retentionTimeAnchorPoints.Distinct().ToList();
            if (retentionTimeAnchorPoints.Count() <= 0)
            {
                return null;
            }

            return retentionTimeAnchorPoints.ToArray();
        }

        /// <summary>
        /// All eleven columns are required and matched exactly, as in the importer's header reader;
        /// there are no optional columns.
        /// </summary>
        private static Dictionary<string, int> ReadHeader(StreamReader reader)
        {
            var header = new Dictionary<string, int>();
            var separator = new char[] { '\t' };

            string[] requiredHeaders = new string[]{
                "Type",
                "Q1",
                "Q3",
                "CE",
                "Polarity",
                "Name",
                "IntegrationStartTime",
                "IntegrationEndTime",
                "DataFileID",
                "OriginalTime",
                "TransformedTime"
            };

            string line;
            if ((line = reader.ReadLine()) != null)
            {
                var items = line.Split(separator);

                foreach (var requiredheader in requiredHeaders)
                {
                    int index = Array.IndexOf(items, requiredheader);
                    if (index < 0)
                    {
                        return null;
                    }
                    else
                    {
                        header.Add(requiredheader, index);
                    }
                }

                return header;
            }

            return null;
        }

        /// <summary>
        /// Unlike the integration target reader, an unparseable OriginalTime or TransformedTime
        /// rejects the row instead of defaulting to -1. Masses, CE and polarity follow the same
        /// rules as IntegrationTargetImporter.ReadTarget, including the exceptions thrown for
        /// unreadable Q1 or Q3 text.
        /// </summary>
        private static RetentionTimeAnchorPoint ReadAnchorPoint(StreamReader reader, Dictionary<string, int> header)
        {
            string line;
            var separator = new char[] { '\t' };
            var type = string.Empty;
            var datafileid = string.Empty;

            double originalTime = -1;
            double transformedTime = -1;
            double q1 = -1;
            double q3 = -1;
            double ce = -1;
            var polarity = Polarity.NotDefined;
            var name = "";
            double startTime = -1;
            double endTime = -1;

            if ((line = reader.ReadLine()) != null)
            {
                var items = line.Split(separator);
                foreach (var item in header)
                {
                    if (item.Key == "Type" && items[item.Value] != "RetentionTimeAnchorPoint")
                    {
                        return null;
                    }

                    if (item.Key == "Q1")
                    {
                        q1 = double.Parse(items[item.Value]);
                    }
                    else if (item.Key == "Q3")
                    {
                        q3 = double.Parse(items[item.Value]);
                    }
                    else if (item.Key == "CE")
                    {
                        if (items[item.Value] != "")
                        {
                            ce = double.Parse(items[item.Value]);
                        }
                    }
                    else if (item.Key == "Polarity")
                    {
                        if (items[item.Value] == "Positive")
                        {
                            polarity = Polarity.Positive;
                        }
                        else if (items[item.Value] == "Negative")
                        {
                            polarity = Polarity.Negative;
                        }
                        else
                        {
                            polarity = Polarity.NotDefined;
                        }
                    }
                    else if (item.Key == "Name")
                    {
                        name = items[item.Value];
                    }
                    else if (item.Key == "IntegrationStartTime")
                    {
                        if (!double.TryParse(items[item.Value], out startTime))
                        {
                            startTime = -1;
                        }
                    }
                    else if (item.Key == "IntegrationEndTime")
                    {
                        if (!double.TryParse(items[item.Value], out endTime))
                        {
                            endTime = -1;
                        }
                    }
                    else if (item.Key == "DataFileID")
                    {
                        datafileid = items[item.Value];
                    }
                    else if (item.Key == "OriginalTime")
                    {
                        if (!double.TryParse(items[item.Value], out originalTime))
                        {
                            return null;
                        }
                    }
                    else if (item.Key == "TransformedTime")
                    {
                        if (!double.TryParse(items[item.Value], out transformedTime))
                        {
                            return null;
                        }
                    }
                }
            }

            if (q1 >= 0 && q3 >= 0)
            {
                Transition transition;
                if (ce < 0)
                {
                    transition = new Transition(q1, q3, polarity);
                }
                else
                {
                    transition = new Transition(q1, q3, ce, polarity);
                }
                
                // The channel's time window comes from the row, where blank times give -1. Owner
                // stays null until ResolveOwners fills it from datafileid.
                IntegrationTarget channel = new IntegrationTarget(name, transition, startTime, endTime, IntegrationTargetType.Channel, null, null);
                RetentionTimeAnchorPoint anchorPoint = new RetentionTimeAnchorPoint(datafileid, null, channel, originalTime, transformedTime);
                
                return anchorPoint;
            }

            return null;
        }


        /// <summary>
        /// Two points are equal when OwnerID and both times match exactly; Owner and Channel are
        /// ignored.
        /// </summary>
        public bool Equals(RetentionTimeAnchorPoint other)
        {
            if (OwnerID.Equals(other.OwnerID) &&
                this.OriginalTime == other.OriginalTime &&
                this.CorrectedTime == other.CorrectedTime)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// XOR of the three values that Equals compares, so equal points get equal hashes, as
        /// Distinct requires.
        /// </summary>
        public override int GetHashCode()
        {
            return OwnerID.GetHashCode() ^ OriginalTime.GetHashCode() ^ CorrectedTime.GetHashCode();
        }
    }
}
