/*
 * Reads a tab-separated chromatogram text export into the handler's DataFile. The whole stream is
 * loaded as Shift_JIS lines, and the first line must equal the format marker. A single index
 * passed by ref then walks the list: SeekNextSection steps to the next "[Information]" or "[MS
 * Chromatogram]" header, and the matching reader consumes lines up to the next blank line.
 * Information key-value pairs go into the file info, and each chromatogram section becomes a
 * SingleTrace whose rows ReadDataPoints collects. The regex-based GetXFromTextStream helpers scan
 * the same kind of line list with their own moving index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Traces.MU {
    /// <summary>
    /// Reads chromatogram text exports into a data file.
    /// </summary>
    public class MUTextDataHandler {
        /// <summary>
        /// Section header tokens, compared with the first non-empty tab-separated field of a line.
        /// </summary>
        private const string HeaderString_Information = "[Information]";
        private const string HeaderString_MS_Chromatogram = "[MS Chromatogram]";
        /// <summary>
        /// The data file being built.
        /// </summary>
        public DataFile dataFile;

        /// <summary>
        /// Initializes a new instance of the <see cref="MUTextDataHandler" /> class.
        /// </summary>
        public MUTextDataHandler() {
            // Created once per instance; every call to CreateDataFromTextFileAsync fills this same
            // DataFile, so traces from a second call join those of the first.
            dataFile = new DataFile();
        }


        /// <summary>
        /// Reads the data asynchronously.
        /// </summary>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <param name="createCompactTrace">if set to <c>true</c> [create compact trace].</param>
        /// <param name="combineIdenticalTransitions">if set to <c>true</c> [combine identical transitions].</param>
        /// <returns>The data file, or null when no data could be read.</returns>
        /// <exception cref="System.ArgumentException">fileStream cannot be null</exception>
        public async Task<DataFile> CreateDataFromTextFileAsync(FileStream fileStream, CancellationToken cToken,
                                                                bool createCompactTrace = true, bool combineIdenticalTransitions = false) {
            IList<string> lines = new List<string>();
            // Cursor into lines, shared by the readers through ref, so each one resumes where the
            // previous one stopped.
            int index = 0;

            if (fileStream == null) {
                throw new ArgumentException("fileStream cannot be null", "FileStream");
            }
            try {
                // SampleName comes from the stream's file name, e.g. "run01.txt" gives "run01".
                dataFile.SampleName = Path.GetFileNameWithoutExtension(fileStream.Name);
                using (var mStream = new MemoryStream()) {
                    // The whole file is copied into memory and split into lines before parsing, so
                    // the readers can move over the lines by index.
                    await fileStream.CopyToAsync(mStream);
                    mStream.Seek(0, SeekOrigin.Begin);
                    using (var reader = new StreamReader(mStream, System.Text.Encoding.GetEncoding("Shift_JIS"))) {
                        while (!(reader.EndOfStream)) {
                            lines.Add(await reader.ReadLineAsync());
                        }
                        if (lines == null) return null;
                    }
                }
            } catch (Exception) { throw; }
            // Consumes the first line; if it is not the marker, null is returned before any
            // section is read.
            if (!CheckDataFileHeader(lines, ref index)) return null;

            while (index < lines.Count) {
                // Cancellation discards the partial result and returns null.
                if (cToken.IsCancellationRequested) return null;

                // With no further header this returns NotDefined with index at the end, which ends
                // the loop.
                HeaderType headerType = SeekNextSection(lines, ref index);
                switch (headerType) {
                    case HeaderType.Information:
                        ReadInformationSectionContents(lines, ref index, cToken);
                        break;

                    case HeaderType.MS_Chromatogram:
                        // Null comes back only on cancellation or a failed header value. A section
                        // whose rows do not match the expected count still yields a trace, with
                        // null data.
                        var trace = ReadMSChromatogramSectionContents(lines, ref index, cToken);
                        if (trace != null) dataFile.Traces.Add(trace);
                        break;

                    case HeaderType.NotDefined:
                    default:
                        break;
                }
            }
            // A file without any chromatogram section gives null.
            if (dataFile.Traces.Count == 0) return null;
            // The merge below compares only neighbours, so it depends on the ordering defined by
            // SingleTrace's comparison.
            dataFile.Traces.Sort();

            if (combineIdenticalTransitions) {
                // Walks backwards so that removing entry i leaves the entries not yet visited in
                // place. With three traces at 0, 1 and 2 that Combine accepts, 2 folds into 1 and
                // is removed, then 1 folds into 0 and is removed.
                for (int i = dataFile.Traces.Count - 1; i > 0; i--) {
                    if (dataFile.Traces[i - 1].Combine(dataFile.Traces[i])) { // combined to the previous traces
                        dataFile.Traces.Remove(dataFile.Traces[i]);
                    }
                }
            }
            return dataFile;
        }


        /// <summary>
        /// File format check
        /// </summary>
        ///  <param name="fileName">file name.</param>
        /// <returns></returns> 
        public static async Task<bool> IsValidFileFormat(string fileName) {
            using (var reader = new StreamReader(fileName)) {
                // Only the first line is read and compared with the marker.
                return (await reader.ReadLineAsync() == "GCMS_MU_convert");
            }
        }


        /// <summary>
        /// Checks the data file header.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private bool CheckDataFileHeader(IList<string> lines, ref int index) {
            // An empty list counts as an invalid header.
            if (index >= lines.Count) return false;
            string line = lines[index];
            // The line is consumed whether or not it matches, so on success index is 1.
            index++;
            if (line != "GCMS_MU_convert") return false;
            return true;
        }

        /// <summary>
        /// Seeks the next section.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private HeaderType SeekNextSection(IList<string> lines, ref int index) {
            HeaderType headerType = HeaderType.NotDefined;

            while (index < lines.Count) {
                // Empty fields are dropped, so leading tabs do not hide a header. An empty line
                // gives an empty string, which matches no header.
                string[] line = lines[index].Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string s = string.Empty;
                if (line.Count() > 0) s = line[0];
                switch (s) {
                    case HeaderString_Information:
                        headerType = HeaderType.Information;
                        break;
                    case HeaderString_MS_Chromatogram:
                        headerType = HeaderType.MS_Chromatogram;
                        break;
                    default:
                        break;
                }
                // The header line itself is consumed, so the reader starts on the line after it;
                // non-header lines met on the way are skipped.
                index++;
                if (headerType != HeaderType.NotDefined) return headerType;
            }
            return headerType;
        }

        /// <summary>
        /// Reads the information section contents.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <param name="cToken">The cancellation token.</param>
        private void ReadInformationSectionContents(IList<string> lines, ref int index, CancellationToken cToken) {
            // A section ends at the first empty or whitespace-only line, which is left for
            // SeekNextSection to step over.
            while (index < lines.Count && !string.IsNullOrWhiteSpace(lines[index])) {
                if (cToken.IsCancellationRequested) return;

                // Splitting on CR as well drops a trailing carriage return; lines with fewer than
                // two fields are ignored.
                string[] contents = lines[index].Split(new char[] { '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (contents.Count() > 1) {
                    // Every pair is kept in FileInfo, and "Data File Name" is also copied to
                    // FileName.
                    dataFile.FileInfo.Add(contents[0], contents[1]);
                    switch (contents[0]) {
                        case "Version":
                            break;
                        case "Data File Name":
                            dataFile.FileName = contents[1];
                            break;
                        case "Output Date Time":
                            break;
                        case "FFT frequency threshold":
                            break;
                        default:
                            break;
                    }
                }
                index++;
            }
        }

        /// <summary>
        /// Reads the ms chromatogram section contents.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <param name="cToken">The cancellation token.</param>
        private SingleTrace ReadMSChromatogramSectionContents(IList<string> lines, ref int index, CancellationToken cToken) {

            // Defaults that apply when the section lacks a key: no time unit, m/z 0, undefined
            // scan type and zero expected points.
            TimeUnit timeunit = TimeUnit.NotDefined;
            double precursorMz = 0;
            ScanType scantype = ScanType.NotDefined;
            double startTime = 0;
            double endTime = 0;
            int expectedPoints = 0;

            double d_ep = 0;

            // Keys are read up to the "R.Time" line, which heads the data rows. If a blank line
            // comes first, no rows are read and the trace gets null data.
            while (index < lines.Count && !string.IsNullOrWhiteSpace(lines[index])) {
                bool intensityFound = false;

                if (cToken.IsCancellationRequested) return null;

                string[] contents = lines[index].Split(new char[] { '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (contents.Count() > 1) {
                    switch (contents[0]) {
                        case "m/z":
                            // The invariant culture fixes '.' as the decimal separator whatever
                            // the machine locale. A failed parse here or in the other numeric keys
                            // returns null with index still on this line, so SeekNextSection later
                            // passes over the section's remaining lines as non-header lines.
                            if (!double.TryParse(contents[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out precursorMz)) return null;
                            break;
                        case "Uunit":
                            string unit = contents[1];
                            switch (unit) {
                                // Only "sec" changes later processing: ReadDataPoints divides
                                // those times by 60, while "min" and unknown units are kept as
                                // read.
                                case "sec":
                                    timeunit = TimeUnit.Seconds;
                                    break;
                                case "min":
                                    timeunit = TimeUnit.Minutes;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case "scanType":
                            string type = contents[1];
                            switch (type) {
                                case "SCAN":
                                    scantype = ScanType.Scan;
                                    break;

                                case "SIM":
                                    scantype = ScanType.SIM;
                                    break;

                                case "SRM":
                                    scantype = ScanType.SRM;
                                    break;

                                // An unrecognized scan type falls back to NotDefined, which later
                                // selects the transition without a collision energy.
                                default:
                                    scantype = ScanType.NotDefined;
                                    break;
                            }
                            break;
                        case "# of Points":
                            if (!double.TryParse(contents[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d_ep)) return null; // double dummy
                            // The count is parsed as a double and rounded, so "1,200" and "350.0"
                            // are accepted as 1200 and 350.
                            expectedPoints = (int)Math.Round(d_ep);
                            break;
                        case "Start Time":
                            if (!double.TryParse(contents[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out startTime)) return null;
                            break;
                        case "End Time":
                            if (!double.TryParse(contents[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out endTime)) return null;
                            break;
                        case "R.Time":
                            // Rows must hold absolute intensities; any other second column rejects
                            // the whole section.
                            if (contents[1] != "Absolute Intensity") return null;
                            intensityFound = true;
                            break;
                        default:
                            break;
                    }
                }
                index++;
                // Index already points past the "R.Time" line, so ReadDataPoints starts on the
                // first data row.
                if (intensityFound) break;
            }

            // -1 marks an unrecognized scan type and selects the constructor without collision
            // energy below; each known type gets a fixed value.
            double precursorCE = -1;
            switch (scantype) {
                case ScanType.Scan:
                    precursorCE = 0;
                    break;
                case ScanType.SIM:
                    precursorCE = 10;
                    break;
                case ScanType.SRM:
                    precursorCE = 20;
                    break;
                default:
                    break;
            }

            Transition transition;
            if (precursorCE < 0) {
                // Both precursor and product m/z are the section's single m/z, and polarity is
                // always set to Positive.
                transition = new Transition(precursorMz, precursorMz, Polarity.Positive);
            } else {
                transition = new Transition(precursorMz, precursorMz, precursorCE, Polarity.Positive);
            }

            // Null when the number of parsed rows differs from the "# of Points" value.
            var datapoints = ReadDataPoints(lines, ref index, timeunit, expectedPoints, cToken);
            TraceData traceData = null;
            if (datapoints != null) {
                // Keys and Values of one Dictionary enumerate in the same order, so each Time
                // entry stays paired with its Intensity.
                traceData = new TraceData(expectedPoints) {
                    Time = datapoints.Keys.ToArray(), Intensity = datapoints.Values.ToArray()
                };
                traceData = TraceData.Cleanup(traceData, true);
            }

            // The trace is returned even with null traceData, so sections whose data failed the
            // point check are still added.
            return new SingleTrace(transition, traceData, dataFile);
        }

        /// <summary>
        /// Reads the data points.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns></returns>
        private Dictionary<double, double> ReadDataPoints(IList<string> lines, ref int index, TimeUnit timeunit, int expectedPoints, CancellationToken cToken) {
            
            // Keyed by time, so a repeated time overwrites the earlier row and lowers the count.
            var dataPoints = new Dictionary<double, double>();
            while (index < lines.Count && !string.IsNullOrWhiteSpace(lines[index])) {
                double t, y;
                string[] contents = lines[index].Split(new char[] { '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // Rows with fewer than two fields, or with a non-numeric time or intensity, are
                // skipped without error and so are missing from the count checked below.
                if (contents.Count() > 1 && double.TryParse(contents[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out t) && double.TryParse(contents[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y)) {
                    // Times in seconds become minutes, e.g. 90 becomes 1.5.
                    if (timeunit == TimeUnit.Seconds) t = t / 60d;
                    dataPoints[t] = y;
                }
                index++;
            }
            // The count must match exactly. Without a "# of Points" line the expected value is 0,
            // so any rows still give null.
            if (dataPoints.Count == 0 || dataPoints.Count != expectedPoints) return null;
            return dataPoints;
        }

        /// <summary>
        /// Gets the name of the data file from text stream.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private string GetDataFileNameFromTextStream(IList<string> lines, ref int index) {
            while (index < lines.Count) {
                var line = lines[index];
                index++;
                // The pattern matches anywhere in the line. The result is what remains after
                // removing "Data File Name" and its tab, e.g. "Data File Name\tsample01" gives
                // "sample01".
                if (Regex.IsMatch(line, "Data File Name.*"))
                    return Regex.Replace(line, "Data File Name\\t", "");
            }
            // Reaching the end consumes all remaining lines and returns null.
            return null;
        }

        /// <summary>
        /// Gets the transition from text stream.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private Transition GetTransitionFromTextStream(IList<string> lines, ref int index) {
            string line;
            string preString;
            string preIonMZ;
            string proIonMZ;
            string polaritySign;
            string polarity;
            double productMz;
            Polarity p = Polarity.NotDefined;
            // Lines are consumed until one matches the LCMS pattern and yields all four parts; a
            // matching line that lacks a part is passed over.
            while (index < lines.Count) {
                // read m/z\t284.3 > 125.2 (+)\r\n
                //           ^
                line = lines[index];
                index++;
                if (Regex.IsMatch(line, @"m/z\t\d+-\d+MS....m/z.\d+\.\d+>\d+\.\d")) { // case of LCMS file
                    // read MW794.76, MZstep 0.25, PosMS,m/z=761.00>103.100(-36.500), PosMS2,m/z=734.50>151
                    //                                    ^~~~~
                    // read MW510.91, MZstep 0.25, ntMS,m/z=254.960>141.670(-32.00), ntMS2,m/z=245.460>141
                    //           ^~~~~
                    var text = Regex.Match(line, "\\d+\\.\\d+>\\d+\\.\\d").ToString();

                    // read MW510.91, MZstep 0.25, ntMS,m/z=254.960>141.670(-32.00), ntMS2,m/z=245.460>141
                    //           ^~~~~~~
                    preString = Regex.Match(text, @"\d+\.\d+>").ToString();
                    preString = preString.Replace(">", "");
                    // read MW510.91, MZstep 0.25, ntMS,m/z=254.960>141.670(-32.00), ntMS2,m/z=245.460>141
                    //                    ^~~~~~~~
                    proIonMZ = Regex.Match(text, ">\\d+\\.\\d+").ToString();
                    proIonMZ = proIonMZ.Replace(">", "");
                    // read MW510.91, MZstep 0.25, ntMS,m/z=254.960>141.670(-32.00), ntMS2,m/z=245.460>141
                    //           ^~~~~~~~~~~~~~~~~~~~~~~
                    string intString = Regex.Match(line, @"\d+-\d+").ToString();
                    // Only the number after the hyphen is kept, and it is used only to require
                    // that this part was found.
                    intString = intString.Split('-')[1];
                    // read MW510.91, MZstep 0.25, ntMS,m/z=254.960>141.670(-32.00), ntMS2,m/z=245.460>141
                    //                                              ^~~~~~
                    text = Regex.Match(line, @"\([A-Z].\)").ToString();
                    if (text != string.Empty && preString != string.Empty && proIonMZ != string.Empty && intString != string.Empty) {
                        preIonMZ = preString;
                        // For a match such as "(A+)", the third character, "+", is the sign. A
                        // sign other than + or - gives NotDefined polarity through the two
                        // mappings below.
                        polaritySign = text.Substring(2, 1); // polarity covered in "()" string
                        switch (polaritySign) {
                            case "+":
                                polarity = "P";
                                break;
                            case "-":
                                polarity = "N";
                                break;
                            default:
                                polarity = "NotDefined";
                                break;
                        }
                        switch (polarity) {
                            case "P":
                                p = Polarity.Positive;
                                break;
                            case "N":
                                p = Polarity.Negative;
                                break;
                            default:
                                p = Polarity.NotDefined;
                                break;
                        }
                        // Both strings come from \d+\.\d+ matches, so the invariant culture reads
                        // the '.' as the decimal point.
                        double precursorMz = double.Parse(preIonMZ, CultureInfo.InvariantCulture);
                        productMz = double.Parse(proIonMZ, CultureInfo.InvariantCulture);
                        return new Transition(precursorMz, productMz, p);
                    }
                }
            }
            // Null when no later line qualifies, with index at the end.
            return null;
        }

        /// <summary>
        /// Gets the data points from text stream.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private int GetDataPointsFromTextStream(IList<string> lines, ref int index) {
            while (index < lines.Count) {
                // Read the number of DataPoints
                string line = lines[index];
                index++;
                // read # of Points	350
                //           ^~~~
                if (Regex.IsMatch(line, "# of Points\\t\\d+")) {
                    // Keeps the digits after "# of Points" and its tab; 0 is returned when no such
                    // line follows index.
                    line = Regex.Match(line, "# of Points\\t\\d+").ToString().Replace("# of Points\t", "");

                    return int.Parse(line); // it is possible to cause an execption
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets the trace data from text stream.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="index">The index.</param>
        /// <param name="datapoints">The datapoints.</param>
        /// <returns></returns>
        private TraceData GetTraceDataFromTextStream(IList<string> lines, ref int index, int datapoints) {
            // A non-positive count returns null without moving index.
            if (datapoints <= 0) return null;
            string line;
            TraceData traceData = new TraceData(datapoints);
            double[] time = new double[datapoints];
            double[] intensity = new double[datapoints];
            // Skips lines up to and including the first one containing "Intensity", so the data
            // rows start right after it.
            while (index < lines.Count) {
                // read "Start Time	4.8333	37.9883
                //                     ^~~~~~
                line = lines[index];
                index++;
                if (Regex.IsMatch(line, "Intensity")) {
                    break;
                }
            }
            // read 4.908084	820\r\n 
            //      ^~~~~~~~   ^~~~~

            char[] delimiterLine = new char[] { '\t' };
            // Reads exactly datapoints consecutive lines as time and intensity from the first two
            // tab-separated columns. Times are stored as read, and a row that does not parse
            // throws FormatException.
            for (int i = 0; i < datapoints; i++) {
                line = lines[index];
                index++;
                // A null entry leaves that slot of both arrays at 0.
                if (line != null) {
                    string[] columns = line.Split(delimiterLine);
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
