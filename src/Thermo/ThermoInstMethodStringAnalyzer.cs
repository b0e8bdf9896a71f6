/*
 * Turns the text of an instrument method listing into a list of SRM events, scanning it line by
 * line with a small state machine. Before each line is split on spaces, " Lens" and " PW" are
 * joined to the preceding word so those labels stay single tokens. Lines count only after a
 * "Method Type:" line whose value is "Regular" and after a "Segment n:" line. Inside a segment, a
 * first token ending in ':' starts a scan-event section that sets offset, polarity and data type.
 * Fully numeric lines then become events carrying those settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces.Thermo
{
    public static class ThermoInstMethodStringAnalyzer
    {
        public static List<ThermoSRMEvent> ExtractEventsFromString(string input)
        {
            var results = new List<ThermoSRMEvent>();

            var lines = input.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Replace(" Lens", "_Lens").Replace(" PW", "_PW").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList()).ToList();

            int CurrentSegmentNumber = -1;
            int CurrentScanEventsSectionNumber = -1;
            double PreviousQ1mz = 0;
            int CurrentScanEventIndexNumber = 0;
            string MethodType = null;
            bool InSegment = false;
            double skimmerOffset = -1;
            Polarity polarity = Polarity.NotDefined;
            DataType dataType = DataType.NotDefined;
            foreach (var line in lines)
            {
                if (line[0] == "Method" && line[1] == "Type:")
                {
                    MethodType = line[2];
                    continue;
                }
                else if (string.IsNullOrEmpty(MethodType) || MethodType != "Regular") { continue; }

                // A "Segment 2:" line sets the segment number to 2 and turns on segment mode; a
                // malformed number leaves 0 through TryParse.
                if (line[0] == "Segment" && line[1].Last() == ':')
                {
                    int.TryParse(line[1].Replace(":", ""), out CurrentSegmentNumber);
                    InSegment = true;
                    continue;
                }

                // In segment
                else if (!InSegment) { continue; }
                else
                {
                    // The second and third tokens are read as a polarity sign and a data-type
                    // letter ("c" centroid, "p" profile). Tokens matching neither keep the
                    // previous section's setting.
                    if (line[0].Last() == ':')
                    {
                        int.TryParse(line[0].Replace(":", ""), out CurrentScanEventsSectionNumber);
                        // The skimmer offset is read from the token after "Offset". If "Offset" is
                        // missing, FindIndex returns -1, so the index becomes 0 and line[0] is
                        // parsed instead; that fails, and the offset goes back to -1 (unset).
                        var offsetIndex = line.FindIndex(item => item == "Offset") + 1;
                        var offsetParsed = double.TryParse(line[offsetIndex].Replace(",", ""), out skimmerOffset);
                        if (!offsetParsed) skimmerOffset = -1;

                        if (line[1] == "+") polarity = Polarity.Positive;
                        else if (line[1] == "-") polarity = Polarity.Negative;

                        if (line[2].ToLower() == "c") dataType = DataType.Centroid;
                        else if (line[2].ToLower() == "p") dataType = DataType.Profile;

                        // Resetting the previous Q1 makes the first event line of each section
                        // take a new event number, even if its Q1 equals the last one of the prior
                        // section.
                        PreviousQ1mz = 0;
                    }
                    else
                    {
                        // line 1-6     parameters: ScanEventIndex, Q1mz, Q3mz, scanWid, dwelltime, CE, new
                        //                          Q1mz   Q3mz  DT PW  SW  CE TL
                        // TSQ Vantage 1080.0 1080.0 1 0.7 0.7 0.7 39.0 67.0 at SRM
                        // TSQ Fantis  1080.0 1080.0 1  0.7 0.7 0.7 39.0 72.5 at SRM
                        // TSQ Quantis 1080.0 1080.0 1  0.7 0.7 0.7 39.0 177 at SRM
                        // LTQ Velos +Q1:1104.5 +Q3:184.1 - 1 0.7 0.7 0.7 35.00 125.000 at SRM
                        // ignore units.
                        double Q1mz = -1;
                        double Q3mz = -1;
                        double ScanWid = -1;//scanwid or dweeltime
                        double DwellTime = -1;
                        double CE = -1;
                        double Q1PW = -1;
                        double Q3PW = -1;
                        double TL = -1;

                        // Tokens are taken by position: Q1, Q3, scan width, dwell time, CE, Q1
                        // peak width and Q3 peak width. && stops at the first failed parse, so a
                        // line like the "+Q1:" form yields no event.
                        bool ok = double.TryParse(line[0], out Q1mz) && double.TryParse(line[1], out Q3mz) && double.TryParse(line[2], out ScanWid) && double.TryParse(line[3], out DwellTime) && double.TryParse(line[4], out CE) && double.TryParse(line[5], out Q1PW) && double.TryParse(line[6], out Q3PW);
                        if (ok)
                        {
                            // The eighth token, when present and numeric, is the tube lens value;
                            // otherwise it is -1.
                            var tubeLensParsed = line.Count > 7 && double.TryParse(line[7], out TL);
                            if (!tubeLensParsed) TL = -1;
                            // Event numbers count runs of equal Q1. Consecutive lines with Q1 500,
                            // 500 and 620 get n+1, n+1 and n+2, and the counter is never reset
                            // across sections or segments.
                            if (Q1mz != PreviousQ1mz) CurrentScanEventIndexNumber += 1;
                            PreviousQ1mz = Q1mz;
                            var ev = new ThermoSRMEvent()
                            {
                                Polarity = polarity,
                                Q1 = Q1mz,
                                Q3 = Q3mz,
                                CE = CE,
                                SkimmerOffset = skimmerOffset,
                                Q1PW = Q1PW,
                                Q3PW = Q3PW,
                                ScanWidth = ScanWid,
                                DwellTime = DwellTime,
                                DataType = dataType,
                                TubeLens = TL,
                                EventNo = CurrentScanEventIndexNumber
                            };

                            results.Add(ev);
                        }
                    }
                    continue;
                }
            }

            return results;
        }
    }
}
