/*
 * Reads and writes tab-separated lists of integration targets, where each row is a transition (Q1,
 * Q3, optional CE, polarity) with a name and an integration time window. Both import methods pass
 * the first line to ReadHeader, which maps each required and optional column name to its position.
 * They then hand every following line, with that map, to ReadTarget, which builds one
 * IntegrationTarget or returns null. Columns may appear in any order, because fields are looked up
 * only through the mapped index. The two ExportTargets overloads write the format back, and the
 * second also appends anchor point rows in the layout
 * RetentionTimeAnchorPoint.LoadAnchorPointsFromStream reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms.DataVisualization.Charting;
using Traces.Formula;

namespace Traces
{
    public static class IntegrationTargetImporter
    {
        /// <summary>
        /// Returns null when the stream has no line or the header lacks a required column;
        /// otherwise it returns an array, which is empty if no row qualifies. The StreamReader
        /// closes the underlying stream when the using block ends, so the caller can't read the
        /// stream afterwards.
        /// </summary>
        public static IntegrationTarget[] ImportTargets(Analyzer2 analyzer, Stream stream, TransitionTolerance tolerance = null, IntegrationTargetType targettype = IntegrationTargetType.NotDefined)
        {
            List<IntegrationTarget> targets = new List<IntegrationTarget>();

            try
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    Dictionary<string, int> header;
                    if ((header = IntegrationTargetImporter.ReadHeader(sr, targettype)) != null)
                    {
                        // Each ReadTarget call consumes exactly one line. Rows that ReadTarget
                        // turns down, such as a Type other than Target or a negative Q1 or Q3, are
                        // dropped at the null check below.
                        while (!sr.EndOfStream)
                        {
                            IntegrationTarget target = IntegrationTargetImporter.ReadTarget(analyzer, sr, header, tolerance, targettype);

                            if (target != null)
                            {
                                targets.Add(target);
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return targets.ToArray();
        }

        /// <summary>
        /// Reads the same format as ImportTargets. The returned array has one element for each line
        /// after the header, holding whatever ReadTarget returned for that line.
        /// </summary>
        public static IntegrationTarget[] ImportTargetsAndRetentionTimeAnchorPoints(Analyzer2 analyzer, Stream stream, TransitionTolerance tolerance = null, IntegrationTargetType targettype = IntegrationTargetType.NotDefined)
        {
            List<IntegrationTarget> targets = new List<IntegrationTarget>();
            using (StreamReader sr = new StreamReader(stream))
            {
                Dictionary<string, int> header;
                if ((header = IntegrationTargetImporter.ReadHeader(sr, targettype)) != null)
                {
                    while (!sr.EndOfStream)
                    {
                        IntegrationTarget target = IntegrationTargetImporter.ReadTarget(analyzer, sr, header, tolerance, targettype);
                        targets.Add(target);
                    }
                }
                else
                {
                    return null;
                }
            }

            return targets.ToArray();
        }

        /// <summary>
        /// Builds the column map from the first line by matching each name exactly, including case,
        /// against the tab-separated fields; if a name repeats, the first position is used. Returns
        /// null if the stream has no line or any required name is missing, so a single absent
        /// column rejects the whole file.
        /// </summary>
        private static Dictionary<string, int> ReadHeader(StreamReader reader, IntegrationTargetType targettype)
        {
            var header = new Dictionary<string, int>();
            var separator = new char[] { '\t' };

            string[] requiredHeadersWithFormula = new string[]{
                "Q1",
                "Q3",
                "CE",
                "Polarity",
                "Name",
                "Formula",
                "MS2Formula",
                "MS2FormulaType",
                "IntegrationStartTime",
                "IntegrationEndTime",
            };

            string[] requiredHeadersWithoutFormula = new string[]{
                "Q1",
                "Q3",
                "CE",
                "Polarity",
                "Name",
                "IntegrationStartTime",
                "IntegrationEndTime",
            };

            String[] requiredHeaders = null;
            // Reference and NotDefined, together with any other value through the default branch,
            // need the formula columns. Target needs only transition, name and time window, which
            // is exactly the header the first ExportTargets overload writes.
            switch(targettype)
            {
                case IntegrationTargetType.Reference:
                    requiredHeaders = requiredHeadersWithFormula;
                    break;
                case IntegrationTargetType.Target:
                    requiredHeaders = requiredHeadersWithoutFormula;
                    break;
                default:
                    requiredHeaders = requiredHeadersWithFormula;
                    break;
            }

            // Optional columns enter the map only when present. ReadTarget uses the presence of
            // Type to filter rows.
            string[] optionalHeaders = new string[]{
                "Tags",
                "Type",
            };

            string line;
            if ((line = reader.ReadLine()) != null)
            {
                var items = line.Split(separator);

                foreach(var requiredheader in requiredHeaders)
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

                foreach(var optionalheader in optionalHeaders)
                {
                    int index = Array.IndexOf(items, optionalheader);
                    if (index >= 0)
                    {
                        header.Add(optionalheader, index);
                    }
                }

                return header;
            }

            return null;
        }

        /// <summary>
        /// Reads one line and fills the locals by walking the header map, so only mapped columns
        /// are read; the -1 and empty-string defaults stand for values the line didn't supply. A
        /// line with fewer fields than the largest mapped index throws IndexOutOfRangeException.
        /// Q1, Q3 or a nonblank CE that double.Parse can't read throws FormatException, which
        /// ImportTargets passes on.
        /// </summary>
        private static IntegrationTarget ReadTarget(Analyzer2 analyzer, StreamReader reader, Dictionary<string, int> header, TransitionTolerance tolerance = null, IntegrationTargetType targettype = IntegrationTargetType.NotDefined)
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
            var formula = "";
            var ms2formula = "";
            var ms2formulatype = MS2FormulaType.NotDefined;
            double startTime = -1;
            double endTime = -1;
            var tagString = "";

            if ((line = reader.ReadLine()) != null)
            {
                var items = line.Split(separator);
                foreach(var item in header)
                {
                    // When a Type column exists, any row whose value is not exactly Target is
                    // skipped. This is how the anchor point rows of the combined export are left
                    // out.
                    if (item.Key == "Type" && items[item.Value] != "Target")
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
                        // A blank CE leaves ce at -1, which later selects the Transition
                        // constructor without collision energy.
                        if (items[item.Value] != "")
                        {
                            ce = double.Parse(items[item.Value]);
                        }
                    }
                    else if (item.Key == "Polarity")
                    {
                        // Only the exact strings Positive and Negative are recognised; anything
                        // else, including a different letter case, becomes NotDefined.
                        if(items[item.Value] == "Positive")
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
                    else if (item.Key == "Formula")
                    {
                        formula = items[item.Value];
                    }
                    else if (item.Key == "MS2Formula")
                    {
                        ms2formula = items[item.Value];
                    }
                    else if (item.Key == "MS2FormulaType")
                    {
                        if (items[item.Value] == "ConstantProduct")
                        {
                            ms2formulatype = MS2FormulaType.ConstantProduct;
                        }
                        else if (items[item.Value] == "ConstantNeutralLoss")
                        {
                            ms2formulatype = MS2FormulaType.ConstantNeutralLoss;
                        }
                        else
                        {
                            ms2formulatype = MS2FormulaType.NotDefined;
                        }
                    }
                    else if (item.Key == "IntegrationStartTime")
                    {
                        // double.TryParse sets its out value to 0 on failure, so -1 is restored to
                        // mark the start time as missing rather than zero.
                        if (!double.TryParse(items[item.Value], out startTime))
                        {
                            startTime = -1;
                        }
                    }
                    else if (item.Key == "IntegrationEndTime")
                    {
                        // The end time gets the same reset, so a blank end becomes -1, not 0.
                        if (!double.TryParse(items[item.Value], out endTime))
                        {
                            endTime = -1;
                        }
                    }
                    else if (item.Key == "Tags")
                    {
                        tagString = items[item.Value];
                    }
                    else if (item.Key == "Type")
                    {
                        type = items[item.Value];
                    }
                    else if (item.Key == "DataFileID")
                    {
                        datafileid = items[item.Value];
                    }
                    else if (item.Key == "OriginalTime")
                    {
                        if (!double.TryParse(items[item.Value], out originalTime))
                        {
                            originalTime = -1;
                        }
                    }
                    else if (item.Key == "TransformedTime")
                    {
                        if (!double.TryParse(items[item.Value], out transformedTime))
                        {
                            transformedTime = -1;
                        }
                    }
                }
            }

            // A row with a negative Q1 or Q3 gives null, and so does reaching the end, where both
            // stay -1. Example: Q1 322.1, Q3 158.0 and a blank CE build Transition(322.1, 158.0,
            // polarity) without CE.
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

                // The target receives the caller's type, analyzer and tolerance. Formula fields
                // stay empty strings when their columns are absent, as in Target files.
                IntegrationTarget target = new IntegrationTarget(name, transition, startTime, endTime, targettype, analyzer, tolerance)
                {
                    Formula = formula,
                    MS2FormulaType = ms2formulatype,
                    MS2Formula = ms2formula,
                    tagString = tagString
                };

                return target;
            }

            return null;
        }

        /// <summary>
        /// Writes the seven-column header that ReadHeader requires for
        /// IntegrationTargetType.Target, followed by one row per target, so the file can be read
        /// back with that type. Disposing the writer closes the stream. The result holds one true
        /// for each target written.
        /// </summary>
        public static async Task<bool[]> ExportTargets(Stream stream, IList<IntegrationTarget> targets)
        {
            StringBuilder sb = new StringBuilder();
            var results = new List<bool>();

            using (var writer = new StreamWriter(stream))
            {
                sb.Append("Name\t");
                sb.Append("Q1\t");
                sb.Append("Q3\t");
                sb.Append("CE\t");
                sb.Append("Polarity\t");
                sb.Append("IntegrationStartTime\t");
                sb.Append("IntegrationEndTime");
                await writer.WriteLineAsync(sb.ToString());
                sb.Clear();

                foreach (var target in targets)
                {
                    sb.Append(target.CompoundName + "\t");
                    // Numbers use the current culture's default format, as do the double.Parse and
                    // TryParse calls on import. Files therefore read back correctly where the
                    // number format is the same.
                    sb.Append(target.Transition.Q1.ToString() + "\t");
                    sb.Append(target.Transition.Q3.ToString() + "\t");
                    // A negative CE is written as an empty field, which ReadTarget turns back into
                    // -1.
                    if (target.Transition.CE >= 0)
                    {
                        sb.Append(target.Transition.CE.ToString() + "\t");
                    }
                    else
                    {
                        sb.Append("\t");
                    }
                    sb.Append(target.Transition.PolarityString + "\t");
                    sb.Append(target.IntegrationTimeWindow.start.ToString() + "\t");
                    sb.Append(target.IntegrationTimeWindow.end.ToString());

                    await writer.WriteLineAsync(sb.ToString());
                    sb.Clear();

                    results.Add(true);
                }
            }
            
            return results.ToArray();
        }

        /// <summary>
        /// Writes the eleven columns RetentionTimeAnchorPoint.ReadHeader requires: one Target row
        /// per target, then anchor point rows for each data file. Returns null without touching the
        /// stream when targets is null or empty. ImportTargets with IntegrationTargetType.Target
        /// can also read the file, because the Type column makes ReadTarget keep only the Target
        /// rows.
        /// </summary>
        public static async Task<bool[]> ExportTargets(Stream stream, IList<IntegrationTarget> targets, IList<DataFile> datafiles)
        {
            if (targets == null || targets.Count() == 0)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            var results = new List<bool>();

            using (var writer = new StreamWriter(stream))
            {
                sb.Append("Type\t");
                sb.Append("Name\t");
                sb.Append("Q1\t");
                sb.Append("Q3\t");
                sb.Append("CE\t");
                sb.Append("Polarity\t");
                sb.Append("IntegrationStartTime\t");
                sb.Append("IntegrationEndTime\t");
                sb.Append("DataFileID\t");
                sb.Append("OriginalTime\t");
                sb.Append("TransformedTime");
                await writer.WriteLineAsync(sb.ToString());
                sb.Clear();

                foreach (var target in targets)
                {
                    // Target rows leave DataFileID, OriginalTime and TransformedTime empty. The
                    // anchor point reader rejects these rows both by their Type and because the
                    // blank times don't parse.
                    sb.Append("Target\t");
                    sb.Append(target.CompoundName + "\t");
                    sb.Append(target.Transition.Q1.ToString() + "\t");
                    sb.Append(target.Transition.Q3.ToString() + "\t");
                    if (target.Transition.CE >= 0)
                    {
                        sb.Append(target.Transition.CE.ToString() + "\t");
                    }
                    else
                    {
                        sb.Append("\t");
                    }
                    sb.Append(target.Transition.PolarityString + "\t");
                    sb.Append(target.IntegrationTimeWindow.start.ToString() + "\t");
                    sb.Append(target.IntegrationTimeWindow.end.ToString() + "\t");
                    sb.Append("\t");
                    sb.Append("\t");
                    sb.Append("");
                    await writer.WriteLineAsync(sb.ToString());
                    sb.Clear();

                    results.Add(true);
                }

                // Distinct writes each data file's rows once even if the list repeats the file,
                // using DataFile's default equality.
                foreach (var datafile in datafiles.Distinct())
                {
                    // Each anchor key serves twice: it looks up the source trace that supplies the
                    // transition columns, and it is written as OriginalTime. The value is written
                    // as TransformedTime. RetentionTimeAnchorSourceTraces needs an entry for every
                    // key.
                    foreach (var pair in datafile.RetentionTimeAnchorPoints)
                    {
                        var target = datafile.RetentionTimeAnchorSourceTraces[pair.Key];
                        
                        sb.Append("RetentionTimeAnchorPoint\t");
                        sb.Append("\t");
                        sb.Append(target.Transition.Q1.ToString() + "\t");
                        sb.Append(target.Transition.Q3.ToString() + "\t");
                        if (target.Transition.CE >= 0)
                        {
                            sb.Append(target.Transition.CE.ToString() + "\t");
                        }
                        else
                        {
                            sb.Append("\t");
                        }
                        sb.Append(target.Transition.PolarityString + "\t");
                        sb.Append("" + "\t");
                        sb.Append("" + "\t");
                        sb.Append(datafile.GUID + "\t");
                        // F4 keeps four decimals, so 12.34567 is written as 12.3457.
                        sb.Append(pair.Key.ToString("F4") + "\t");
                        sb.Append(pair.Value.ToString("F4"));

                        await writer.WriteLineAsync(sb.ToString());
                        sb.Clear();

                        results.Add(true);
                    }

                    // A data file without anchor points still gets one row, so its GUID appears in
                    // the file. Q1 and Q3 of 1 let ReadAnchorPoint accept the row, and it loads as
                    // a point mapping time 1 to time 1.
                    if(datafile.RetentionTimeAnchorPoints.Count() == 0)
                    {
                        sb.Append("RetentionTimeAnchorPoint\t");
                        sb.Append("\t");
                        sb.Append("1" + "\t");
                        sb.Append("1" + "\t");
                        sb.Append("" + "\t");
                        sb.Append("NotDefined" + "\t");
                        sb.Append("" + "\t");
                        sb.Append("" + "\t");
                        sb.Append(datafile.GUID + "\t");
                        sb.Append("1" + "\t");
                        sb.Append("1");

                        await writer.WriteLineAsync(sb.ToString());
                        sb.Clear();

                        results.Add(true);
                    }
                }
            }
            
            return results.ToArray();
        }
    }
}
