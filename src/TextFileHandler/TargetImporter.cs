/*
 * Loads Target objects from a tab-separated file whose first line names the columns. ReadHeader
 * maps each required title to its column index. ImportTargets then calls ReadTarget once per
 * remaining line with that map, so columns may come in any order and extra columns are ignored. A
 * missing file, or a header lacking any required title, gives null rather than an empty array.
 * Lines whose Q1 or Q3 is not positive appear as null entries in the returned array instead of
 * being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using Traces.Formula;

namespace Traces.TextFileHandler
{
    public static class TargetImporter
    {
        public static Target[] ImportTargets(string filename)
        {
            var result = new List<Target>();
            if (File.Exists(filename))
                try
                {
                    Dictionary<string, int> header;

                    using (StreamReader reader = File.OpenText(filename))
                    {
                        if ((header = ReadHeader(reader)) != null)
                        {
                            while (!reader.EndOfStream)
                            {
                                // Each call consumes exactly one line. A blank or short line makes
                                // ReadTarget throw an index or format error, and that exception
                                // leaves ImportTargets, so one such line ends the whole import.
                                result.Add(ReadTarget(reader, header));
                            }
                        }
                        else return null; // invalid header
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            else return null; // not exist
            return result.ToArray();
        }

        private static Dictionary<string, int> ReadHeader(StreamReader reader)
        {
            var result = new Dictionary<string, int>();
            
            char[] delimiter = new char[]{'\t'};
            // Every one of these titles must appear in the header line, matched exactly, including
            // case.
            string[] headers = new string[] {
                "Q1",
                "Q3",
                "CE",
                "Polarity",
                "Name",
                "Formula",
                "MS2Formula",
                "MS2FormulaType",
                "IntegrationStartTime",
                "IntegrationEndTime"
            };

            string line;
            if ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(delimiter);
                foreach (string header in headers)
                {
                    // IndexOf returns the first match, so a duplicated title maps to its leftmost
                    // column.
                    int index = Array.IndexOf(words, header);
                    if (index < 0)
                    {
                        // Invalid header... return null.
                        return null;
                    }
                    result.Add(header, index);
                }
                if (result.Count != headers.Length)
                    return null ; // invalid header
                return result;
            }
            return null; // No header...
        }

        private static Target ReadTarget(StreamReader reader, Dictionary<string, int> header)
        {
            string line;
            char[] delimiter = new char[] { '\t' };
            // These are the defaults. Q1 and Q3 start at -1, which the positive test below
            // rejects, and CE stays 0 when its cell is empty.
            double Q1 = -1, Q3 =-1, CE = 0;
            Polarity polarity = Polarity.NotDefined;
            string name = "", formula = "", ms2Formula = "";
            MS2FormulaType ms2FormulaType = MS2FormulaType.NotDefined;
            double integrationStartTime = -1, integrationEndTime = -1;

            if ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(delimiter);
                foreach (var thisheader in header)
                {
                    switch (thisheader.Key)
                    {
                        case "Q1":
                            // Q1, Q3 and both integration times are parsed with the invariant
                            // culture, so a dot is the decimal separator. An empty cell in any of
                            // these throws FormatException; CE alone tolerates an empty cell.
                            Q1 = double.Parse(words[thisheader.Value], CultureInfo.InvariantCulture);
                            break;
                        case "Q3":
                            Q3 = double.Parse(words[thisheader.Value], CultureInfo.InvariantCulture);
                            break;
                        case "CE":
                            if(words[thisheader.Value] != "")
                                CE = double.Parse(words[thisheader.Value], CultureInfo.InvariantCulture);
                            break;
                        case "Polarity":
                            // Only the exact spellings "Positive" and "Negative" set a polarity;
                            // anything else, including another case, gives NotDefined.
                            if (words[thisheader.Value] == "Positive")
                                polarity = Polarity.Positive;
                            else if (words[thisheader.Value] == "Negative")
                                polarity = Polarity.Negative;
                            else polarity = Polarity.NotDefined;
                            break;
                        case "Name":
                            name = words[thisheader.Value];
                            break;
                        case "Formula":
                            formula = words[thisheader.Value];
                            break;
                        case "MS2Formula":
                            ms2Formula = words[thisheader.Value];
                            break;
                        case "MS2FormulaType":
                            // As with polarity, only the exact names match; any other text gives
                            // NotDefined.
                            if (words[thisheader.Value] == "ConstantProduct")
                                ms2FormulaType = MS2FormulaType.ConstantProduct;
                            else if (words[thisheader.Value] == "ConstantNeutralLoss")
                                ms2FormulaType = MS2FormulaType.ConstantNeutralLoss;
                            else ms2FormulaType = MS2FormulaType.NotDefined;
                            break;
                        case "IntegrationStartTime":
                            integrationStartTime = double.Parse(words[thisheader.Value], CultureInfo.InvariantCulture);
                            break;
                        case "IntegrationEndTime":
                            integrationEndTime = double.Parse(words[thisheader.Value], CultureInfo.InvariantCulture);
                            break;
                        default:
                            break;
                    }
                }
            }
            // A target is built only when both masses are positive. Otherwise null is returned and
            // becomes a null element in ImportTargets' array.
            if (Q1 > 0 && Q3 >0)
            {
                var transition = new Transition(Q1, Q3, CE, polarity);

                var target = new Target(name, transition, integrationStartTime, integrationEndTime);
                target.Formula = formula;
                target.MS2FormulaType = ms2FormulaType;
                target.MS2Formula = ms2Formula;

                return target;
            }

            return null;
        }
    }
}
