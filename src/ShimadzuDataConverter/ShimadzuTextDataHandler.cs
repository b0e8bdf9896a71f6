using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Traces;
using Traces.Shimadzu;
using System.Threading;
using System.Threading.Tasks;


namespace ShimadzuDataConverter
{
    /// <summary>
    /// Contains the code for handling text data from Shimadzu machines.  
    /// The text data file stores two types of traces.  
    /// One for when there is a collision energy associated with the trace, and 
    /// one for when the energy has not been saved.
    /// 
    /// When the machine schedule has been supplied, we can match the collision energy of each trace from it.
    /// </summary>
    public class ShimadzuTextDataHandler
    {
        public DataFile dataFile;

        public ShimadzuTextDataHandler()
        {
            dataFile = new DataFile();
        }

        /// <summary>
        /// Reads one text export into dataFile and returns it, or null when cancelled, when no
        /// "Data File Name" line is found, or when no trace survives. The same handler keeps
        /// appending to one DataFile, so use a fresh handler for each file.
        /// </summary>
        public async Task<DataFile> CreateDataFromTextFileAsync(FileStream fileStream, CancellationToken cToken, bool createCompactTrace = true, bool combineIdenticalTransitions=false, bool doNotIncludeByQ1=false, MrmSchedule mrmSchedule = null)
        {
            // This method uses a temporary memory stream to store a copy of the file stream.
            // Then we load the entire file in memory and use a StreamReader to read in the lines.
            // This was done to increase the performance when a number of files are
            // processed in parallel.

            int index = 0;

            if (fileStream == null)
                throw new System.ArgumentException("fileStream cannot be null", "FileStream");

            try
            {

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The whole file is copied into memory and split into lines before any
                    // parsing, so every later step walks the list by index instead of touching the
                    // file stream.
                    await fileStream.CopyToAsync(memoryStream);
                    memoryStream.Seek(0, SeekOrigin.Begin);

                    // The export is decoded as Shift_JIS; reading it with another encoding can
                    // garble non-ASCII header text such as sample paths.
                    using (StreamReader reader = new StreamReader(memoryStream, System.Text.Encoding.GetEncoding("Shift_JIS")))
                    {

                        IList<string> lines = new List<string>();

                        while (!reader.EndOfStream)
                        {
                            lines.Add(await reader.ReadLineAsync());
                        }

                        dataFile.SampleName = Path.GetFileNameWithoutExtension(fileStream.Name);

                        if (lines == null)      // Exception check
                            return null;

                        if (!this.CheckDataFileHeader(lines, ref index))
                            return null;

                        var dataFilePath = this.GetDataFileNameFromTextStream(lines, ref index);
                        if (dataFilePath == null)
                            return null;

                        dataFile.FileName = Path.GetFileName(dataFilePath);

                        // Here starts the main routine.  We read the traces one-by-one, until we have
                        // the total count of traces in the file.
                        while (index < lines.Count)
                        {
                            if (cToken.IsCancellationRequested)
                                return null;

                            // Get the transition information
                            Transition transition = GetTransitionFromTextStream(lines, ref index, mrmSchedule);

                            // If we have a valid trace, then we should process the datapoints for that trace
                            if (transition != null)
                            {

                                int datapoints = GetDataPointsFromTextStream(lines, ref index);
                                if (datapoints > 0)
                                {

                                    TraceData traceData = GetTraceDataFromTextStream(lines, ref index, datapoints);

                                    if (traceData != null)
                                    {
                                        // Compress the trace, to avoid excessive storage of data. 
                                        traceData = TraceData.Cleanup(traceData, createCompactTrace);

                                        // Add the transition and trace to our data structure
                                        SingleTrace trace = new SingleTrace(transition, traceData, dataFile);

                                        // With doNotIncludeByQ1, any trace whose Q1 has a digit
                                        // past the first decimal is dropped. For example, Q1 =
                                        // 180.1 gives 1801 - 1801 = 0 and is kept, while Q1 =
                                        // 180.15 gives 1801.5 - 1801 = 0.5 and is skipped.
                                        if (doNotIncludeByQ1 && (transition.Q1 * 10 - Math.Truncate(transition.Q1 * 10)) != 0)
                                            continue;
                                        else
                                            dataFile.Traces.Add(trace);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // A file that yields no traces is reported as null, the same as a file with no header.
            if (dataFile.Traces.Count == 0)
                return null;

            // Sort the traces as Q1/Q3 pairs, to make searching more efficient.
            dataFile.Traces.Sort();

            // identical transitions occasionally occur (even in the same experiment).
            if (combineIdenticalTransitions)
            {
                // Remove any Identcal transitions (This may occur when employing FAST Mode)
                for (int i = (dataFile.Traces.Count - 1); i > 0; i--)
                {
                    // try to combine them.
                    if (dataFile.Traces[i - 1].Combine(dataFile.Traces[i]))
                        dataFile.Traces.Remove(dataFile.Traces[i]);
                }
            }


            return dataFile;
        }

        private bool CheckDataFileHeader(IList<string> lines, ref int index)
        {
           return true;
        }

        // Converts the input stream to a datafile structure.  The first step in that is
        // to register the datafile. 
        // theLines should be initialized with the line associated with "<Data File Name>"
        private string GetDataFileNameFromTextStream(IList<string> lines, ref int index)
        {

            // This advances index past the file-name line, so the search for transitions starts
            // below it.
            while (index < lines.Count)
            {
                var item = lines[index++];
                if (Regex.IsMatch(item, @"Data File Name.*"))
                    return Regex.Replace(item, "Data File Name\t", "");
            }

            return null;
        }

        private Transition GetTransitionFromTextStream(IList<string> lines, ref int index, MrmSchedule mrmSchedule = null)
        {

            Polarity polarity = Polarity.NotDefined;
            string line;

            while (index < lines.Count)
            {
                line = lines[index++];
                // Lines that do not match this transition header are skipped. Q3 only needs one
                // decimal digit here, while col and the later parse of Q3 take all of its decimals.
                if (Regex.IsMatch(line, @"m/z\t\d+-\d+MS....m/z.\d+\.\d+>\d+\.\d"))
                {
                    string col = Regex.Match(line, @"\d+\.\d+>\d+\.\d+").ToString();
                    string q1String = Regex.Match(col, @"\d+\.\d+>").ToString();
                    q1String = q1String.Replace(">", "");

                    string q3String = Regex.Match(col, @">\d+\.\d+").ToString();
                    q3String = q3String.Replace(">", "");

                    // The event number is the part after the hyphen in the first "digits-digits"
                    // group. With a schedule, it selects the collision energy.
                    string sEvent = Regex.Match(line, @"\d+-\d+").ToString().Split(new char[] { '-' }).ToArray()[1];

                    string polarityString = Regex.Match(line, @"\([A-Z].\)").ToString();

                    if (polarityString != string.Empty && q1String != string.Empty && q3String != string.Empty && sEvent != string.Empty)
                    {
                        double q1 = double.Parse(q1String, CultureInfo.InvariantCulture);
                        double q3 = double.Parse(q3String, CultureInfo.InvariantCulture);

                        // The sign is the third character of the matched "(X?)" group, so a
                        // polarity other than + or - is stored as NotDefined rather than rejected.
                        switch (polarityString.Substring(2, 1))
                        {
                            case "+":
                                polarity = Polarity.Positive;
                                break;
                            case "-":
                                polarity = Polarity.Negative;
                                break;
                            default:
                                polarity = Polarity.NotDefined;
                                break;
                        }


                        Transition transition = new Transition(q1, q3, polarity);
                        double collisionEnergy;

                        // Without a schedule, when the event is not an integer, or when the schedule
                        // has no CE for it (-1), CE stays at whatever Transition sets by default.
                        if ((mrmSchedule != null) && (int.TryParse(sEvent, out int eventNumber)))
                        {
                            // The schedule is looked up with decimal Q1 and Q3 parsed from the
                            // text, not the double values, so that rounding in double does not
                            // affect the match.
                            collisionEnergy = mrmSchedule.CollisionEnergyFromEvent(eventNumber, decimal.Parse(q1String, CultureInfo.InvariantCulture), decimal.Parse(q3String, CultureInfo.InvariantCulture), polarity);
                            if (collisionEnergy >= 0) transition.CE = collisionEnergy;
                        }

                        return transition;
                    }
                }
            }

            return null;
        }

        private int GetDataPointsFromTextStream(IList<string> lines, ref int index)
        {
            while (index < lines.Count)
            {
                string line = lines[index++];
                // Only the first "# of Points" line after the transition is used. If it is
                // missing, 0 is returned and the caller skips this transition.
                if (Regex.IsMatch(line, @"# of Points\t\d+"))
                {
                    line = Regex.Match(line, @"# of Points\t\d+").ToString().Replace("# of Points\t", "");
                    return int.Parse(line);
                }
            }

            return 0;
        }

        private TraceData GetTraceDataFromTextStream(IList<string> lines, ref int index, int datapoints)
        {
            if (datapoints <= 0)
                return null;

            TraceData traceData = new TraceData(datapoints);

            // Reads in the datapoints - one-by-one.
            double[] time = new double[datapoints];
            double[] intensity = new double[datapoints];

            string line;

            // Find the start for the datapoints. We move to the next
            // line that is not empty and reads "Time, Intensity (SIM)"
            while (index < lines.Count)
            {
                line = lines[index++];
                // The data rows begin on the line after the first line that contains "Intensity".
                if (Regex.IsMatch(line, "Intensity"))
                    break;
            }

            char[] tab = { '\t' };

            for (int i = 0; i < datapoints; i++)
            {
                // Exactly datapoints rows are read, one time and one intensity per line in
                // tab-separated columns. A file that ends early throws here rather than returning
                // a short trace.
                line = lines[index++];
                if (line != null)
                {
                    string[] columns = line.Split(tab);
                    time[i] = double.Parse(columns[0], CultureInfo.InvariantCulture);
                    intensity[i] = double.Parse(columns[1], CultureInfo.InvariantCulture);
                   
                }
            }

            traceData.Time = time;
            traceData.Intensity = intensity;

            return traceData;
        }

    }
}
