using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;


namespace Traces.Shimadzu
{
    // A complete schedule of MRM channels including schedule steps for events
    public class MrmSchedule
    {
        //----------------------------------------------------
        public List<MrmEvent> Events { get; private set; }


        //----------------------------------------------------
        public List<MrmChannel> Channels { get; private set; }

        //----------------------------------------------------
        public List<Segment> Segments { get; private set; }

        //----------------------------------------------------
        private List<string> headerItems; 

        //----------------------------------------------------
        public int CalculatedEventNumbersFromChannels
        {
            // Counts distinct Event numbers across all channels, so channels sharing a number
            // count once. Every channel built by CreateMrmChannelFromParams has a parsable Event
            // (default 0), so the parse inside the getter succeeds for them.
            get 
            {
                if(Channels.Count > 0)
                {
                    HashSet<int> result = new HashSet<int>();
                    foreach (var item in Channels)
                    {
                        result.Add(item.Event);
                    }
                    return result.Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        //----------------------------------------------------
        public MrmSchedule()
        {
            // All four collections start empty so that the first LoadChannelsFromString call reads
            // the header line. The count checks elsewhere also rely on this.
            this.Events = new List<MrmEvent>();
            this.Channels = new List<MrmChannel>();
            this.Segments = new List<Segment>();
            this.headerItems = new List<string>();
        }

        //----------------------------------------------------
        /// <summary>
        /// Return a string in Tab-Separated format that shows the current schedule
        ///  Used only for the purpose of testing.
        /// </summary>
        public string TabSeparatedString
        {
            get
            {
                // Returns null instead of text when there is nothing to show: no events, or an
                // empty first event.
                if (this.Events.Count == 0 || this.Events[0].Channels.Count == 0)
                    return null;

                // Column order follows the parameter keys of the first channel of the first event.
                // Later channels missing one of these keys get an empty cell. Keys only they have
                // are not written.
                string[] headerItems = this.Events[0].Channels[0].Parameters.Keys.ToArray<string>();
                string firstLine = String.Join("", headerItems.Select(item => item + "\t").ToArray<string>());
                // Drops the tab appended after the last name, e.g. "Name\tEvent\t" becomes
                // "Name\tEvent".
                firstLine = firstLine.Remove(firstLine.LastIndexOf('\t'));          // Remove the last tab

                StringBuilder resultString = new StringBuilder();
                resultString.AppendLine(String.Concat(firstLine));

                for (int iEvent = 0; iEvent < this.Events.Count; iEvent++)
                {
                    foreach (var channel in this.Events[iEvent].Channels)
                    {
                        foreach (var info in headerItems)
                        {
                            if (channel.Parameters.ContainsKey(info))
                            {
                                resultString.Append(channel.Parameters[info] + "\t");
                            }
                            else
                            {
                                resultString.Append("\t");                      // If there is no info, use "\t" instead.
                            }
                        }
                        // Each field was written with a trailing tab, so the last one is trimmed
                        // before the line break to keep the column count equal to the header's.
                        resultString.Remove(resultString.Length - 1, 1);        // Remove the last tab
                        resultString.AppendLine();
                    }
                }

                return resultString.ToString();
            }
        }

        //##########################################################################
        public void Clear()
        {
            this.Segments.Clear();
            this.Events.Clear();
            this.Channels.Clear();
            this.headerItems.Clear();
        }

        //----------------------------------------------------
        /// <summary>
        /// Load channels
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns> Returns list of error messages / warnings that might be used in the subsequent process, like "Not Found" or "Error: 3 Channels Ignored. "</returns>
        public string[] LoadChannelsFromString(string inputString)
        {
            List<string> errorList = new List<string>();
            // Only CRLF separates lines. Text with bare LF line endings stays a single line, so it
            // yields a header and no channels.
            string[] lines = inputString.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            if (lines.Length == 0)
            {
                errorList.Add("No Input");
                return errorList.ToArray<string>();
            }

            // When the file is first loaded, identify the item names and check the required ones
            if (this.headerItems.Count == 0)
            {
                // The header is read only while headerItems is empty. Later calls reuse the stored
                // header, and every call still skips its own first line, because the loop below
                // starts at index 1.
                this.headerItems.AddRange(lines[0].Split('\t')); // headerItems include the item names. Use "Name", "m/z(1)" to check if the file is actually a valid channel list. 

                // Trailing empty column names are trimmed, e.g. "Name\tPolarity\t\t" keeps two
                // items. An empty name inside the header is still caught by the check below.
                int lastIndexOfValidItem = this.headerItems.FindLastIndex(x => x != "");
                if (lastIndexOfValidItem < this.headerItems.Count - 1)
                {
                    this.headerItems.RemoveRange(lastIndexOfValidItem + 1, this.headerItems.Count - lastIndexOfValidItem - 1);
                }

                // Each XOR requires exactly one name of its pair. A header with both "m/z(1)" and
                // "Q1", or with neither, is rejected. On rejection the header is cleared, so the
                // next call reads a fresh header.
                if (!this.headerItems.Contains("Name") ||
                    !this.headerItems.Contains("Polarity") ||
                    !(this.headerItems.Contains("m/z(1)") ^ this.headerItems.Contains("Q1")) ||
                    !(this.headerItems.Contains("m/z(2)") ^ this.headerItems.Contains("Q3")) ||
                    !(this.headerItems.Contains("Target Collision Energy") ^ this.headerItems.Contains("CE")) ||
                    !this.headerItems.Contains("Start Time") ||
                    !this.headerItems.Contains("End Time") ||
                    this.headerItems.Contains(""))
                {
                    this.headerItems.Clear();
                    errorList.Add("Error: Required Header Item(s) Not Found");
                    return errorList.ToArray<string>();
                }
            }

            for (int iLine = 1; iLine < lines.Length; iLine++)
            {
                string[] fields = lines[iLine].Split('\t').ToArray<string>();
                // Lines with fewer fields than the header, including the empty piece after a
                // trailing CRLF, are skipped without a message. Extra fields beyond the header are
                // ignored.
                if (fields.Length >= this.headerItems.Count)
                {
                    Dictionary<string, string> info = new Dictionary<string, string>();
                    for (int i = 0; i < this.headerItems.Count; i++)
                    {
                        // MrmChannel reads the long names, so "Q1", "Q3" and "CE" are stored
                        // under them.
                        string key = this.headerItems[i] == "Q1" ? "m/z(1)" : this.headerItems[i] == "Q3" ? "m/z(2)" : this.headerItems[i] == "CE" ? "Target Collision Energy" : this.headerItems[i];
                        // A repeated header name stops the whole load at the first data line.
                        // Channels already added stay in Channels.
                        if (!info.ContainsKey(key))
                        {
                            info.Add(key, fields[i]);
                        }
                        else
                        {
                            errorList.Add("Error: Header Items Redundant"); // This should NEVER happen.
                            return errorList.ToArray<string>();
                        }
                    }
                    // Rows that fail the channel integrity check come back null and are dropped
                    // without a message.
                    MrmChannel channel = MrmChannel.CreateMrmChannelFromParams(info);
                    if (channel != null)
                    {
                        this.Channels.Add(channel);
                    }
                }
            }
            return errorList.ToArray<string>();
        }

        //----------------------------------------------------
        // http://stackoverflow.com/questions/2507882/tab-separated-files-export-and-import-using-streamwriter-and-streamreader
        /// <summary>
        /// Load channel information from given file
        /// </summary>
        /// <param name="fileStream"></param>
        /// <returns> Whether the loaded file has a proper format </returns>
        public async Task<bool> LoadChannelsFromFileStream(FileStream fileStream)
        {
            if (fileStream.CanRead)
            {
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    var firstline = reader.ReadLine();
                    // This precheck requires more than six columns plus "Name", "m/z(1)" and
                    // "m/z(2)". A file using the "Q1"/"Q3" names fails here even though the string
                    // parser accepts them.
                    if (this.CheckHeaderLine(firstline))
                    {
                        string remaining = await reader.ReadToEndAsync();
                        // ReadLine removed the first line break, so the line is rejoined with
                        // CRLF, the only separator LoadChannelsFromString splits on.
                        // Any error from the string parser means the file was not loaded properly.
                        return LoadChannelsFromString(firstline + "\r\n" + remaining).Length == 0;
                    }
                    return false;

                }
            }
            else
            {
                return false;
            }
        }

        //----------------------------------------------------
        private bool CheckHeaderLine(string firstline)
        {
            if (firstline == null)
                return false;

            List<string> items = firstline.Split('\t').ToList<string>();
            if (items.Count > 6 && items.Contains("Name") && items.Contains("m/z(1)") && items.Contains("m/z(2)"))
                return true;
            else
                return false;
        }

        //----------------------------------------------------
        /// <summary>
        ///     Assign channels to events (up to 32 channels in each event), number the events and group them into segments.
        ///       Overlapping segments get their end times shifted such that they are unique. 
        /// </summary>
        /// <returns>Number of Events generated</returns>
        public int AssignChannelsToEvents()
        {
            // Earlier events and segments are discarded. Channels are kept and regrouped from
            // scratch.
            this.Segments.Clear();
            this.Events.Clear();
            if (this.Channels.Count == 0)
            {
                return 0;
            }
            // OrderBy is stable, so channels keep their file order within each polarity.
            this.Channels = this.Channels.OrderBy(x => x.Polarity).ToList();
            foreach (var chnl in this.Channels)
            {
                // Only the most recent event with the same window and polarity is filled. When it
                // holds 32 channels a new event is started, so 70 matching channels give events of
                // 32, 32 and 6.
                List<MrmEvent> foundEvents = this.Events.FindAll(x => x.StartTime == chnl.StartTime && x.EndTime == chnl.EndTime && x.Polarity == chnl.Polarity);
                if (foundEvents.Count > 0 && foundEvents.Last().Channels.Count < 32)
                {
                    // AddChannel refuses a channel whose Q1/Q3 pair is already in the event. Such
                    // a channel ends up in no event and keeps its previous Event number.
                    foundEvents.Last().AddChannel(chnl);
                }
                else
                {
                    MrmEvent newEvent = new MrmEvent(chnl.Polarity, chnl.StartTime, chnl.EndTime);
                    newEvent.AddChannel(chnl);
                    this.Events.Add(newEvent);
                }
            }

            // Event numbers are assigned after this sort, so they run by polarity, then start
            // time, then end time.
            this.Events = this.Events.OrderBy(x => x.Polarity).ThenBy(x => x.StartTime).ThenBy(x => x.EndTime).ToList();
            
            for (int iEvent = 0; iEvent < this.Events.Count; iEvent++)
            {
                foreach (var chnl in this.Events[iEvent].Channels)
                {
                    // Event numbers are 1-based.
                    chnl.Event = iEvent + 1;
                }
            }

            foreach (var evnt in this.Events)
            {
                bool added = false;
                List<Segment> foundSegs = this.Segments.FindAll(x => x.StartTime == evnt.StartTime && x.EndTime == evnt.EndTime);
                if (foundSegs.Count > 0)
                {
                    foreach (var seg in foundSegs)
                    {
                        // Segment capacity rule: channels plus events, plus one, must not exceed
                        // 80. Example: a segment with 40 channels in 2 events accepts a 30-channel
                        // event (40+30+2+1=73) but not a 40-channel one (83).
                        if (seg.ChannelCount + evnt.Channels.Count + seg.Events.Count + 1 <= 80)
                        {
                            seg.AddMrmEvent(evnt);
                            added = true;
                            break;
                        }
                    }
                }
                if (!added)
                {
                    Segment newSeg = new Segment(evnt.StartTime, evnt.EndTime);
                    newSeg.AddMrmEvent(evnt);
                    this.Segments.Add(newSeg);
                }
            }

            this.Segments = this.Segments.OrderBy(s => s.StartTime).ThenBy(s => s.EndTime).ToList();
            // Segments is never empty here: at least one channel exists, and its new event always
            // accepts it because the polarities match.
            decimal start = Segments[0].StartTime;
            decimal end = Segments[0].EndTime;
            // Segments with the same start time whose end does not exceed the running end are
            // pushed 0.001 past it. Example: three segments of 1.0-5.0 become 1.0-5.0, 1.0-5.001
            // and 1.0-5.002. A later start resets the running window.
            for (int iSeg = 1; iSeg < this.Segments.Count; iSeg++)
            {
                if (this.Segments[iSeg].StartTime > start)
                {
                    start = this.Segments[iSeg].StartTime;
                    end = this.Segments[iSeg].EndTime;
                }
                else
                {
                    if (this.Segments[iSeg].EndTime <= end)
                    {
                        end += 0.001m;
                        this.Segments[iSeg].EndTime = end;
                    }
                    else
                    {
                        end = this.Segments[iSeg].EndTime;
                    }
                }
            }

            return this.Events.Count;
        }

        //----------------------------------------------------
        /// <summary>
        /// Allow events with up to 32 channels in each event. 
        /// </summary>
        /// <param name="fields">header names of given file</param>
        /// <returns>Number of Events generated</returns>
        public int AssignChannelsToEvents(string[] fields)
        {
            // Same grouping as the overload above, with a 128-channel segment limit and no
            // per-event term. Channel Event numbers are not reassigned here.
            this.Segments.Clear();
            this.Events.Clear();
            if (this.Channels.Count == 0)
            {
                return 0;
            }
            // Sorted by window as well, so Find below gathers every channel with the same window
            // and polarity into a single event before splitting.
            this.Channels = this.Channels.OrderBy(x => x.Polarity).ThenBy(x => x.StartTime).ThenBy(x => x.EndTime).ToList();
            foreach (var chnl in this.Channels)
            {
                MrmEvent foundEvent = this.Events.Find(x => x.StartTime == chnl.StartTime && x.EndTime == chnl.EndTime && x.Polarity == chnl.Polarity);
                if (foundEvent != null)
                {
                    foundEvent.AddChannel(chnl);
                }
                else
                {
                    MrmEvent newEvent = new MrmEvent(chnl.Polarity, chnl.StartTime, chnl.EndTime);
                    newEvent.AddChannel(chnl);
                    this.Events.Add(newEvent);
                }
            }
            
            // Channels from index 32 onward move to one extra event, which is appended and visited
            // later by this same loop. So 70 channels become 32 and 38, and then 32, 32 and 6.
            for (int i = 0; i < Events.Count; i++)
            {
                if (this.Events[i].Channels.Count > 32)
                {
                    MrmEvent extraEvent = new MrmEvent(Events[i].Polarity, Events[i].StartTime, Events[i].EndTime);
                    while (this.Events[i].Channels.Count > 32)
                    {
                        extraEvent.AddChannel(this.Events[i].Channels[32]);
                        // RemoveChannel matches on the Q1/Q3 pair. It removes exactly the moved
                        // channel because AddChannel never allows duplicate pairs in one event.
                        this.Events[i].RemoveChannel(this.Events[i].Channels[32]);
                    }
                    this.Events.Add(extraEvent);
                }
            }
            
            // Events with equal polarity and start keep their relative order, because OrderBy is
            // stable.
            this.Events = this.Events.OrderBy(x => x.Polarity).ThenBy(x => x.StartTime).ToList();

            foreach (var evnt in this.Events)
            {
                bool added = false;
                List<Segment> foundSegs = this.Segments.FindAll(x => x.StartTime == evnt.StartTime && x.EndTime == evnt.EndTime);
                if(foundSegs.Count > 0)
                {
                    foreach (var seg in foundSegs)
                    {
                        // A segment takes another event while its total stays at or below 128 and
                        // Segment.AddMrmEvent accepts it; a refused event goes to a new segment.
                        if (seg.ChannelCount + evnt.Channels.Count <= 128 && seg.AddMrmEvent(evnt))
                        {
                            added = true;
                            break;
                        }
                    }
                }
                if(!added)
                {
                    Segment newSeg = new Segment(evnt.StartTime, evnt.EndTime);
                    newSeg.AddMrmEvent(evnt);
                    this.Segments.Add(newSeg);
                }
            }

            this.Segments = this.Segments.OrderBy(s => s.StartTime).ThenBy(s => s.EndTime).ToList();
            // Segments is non-empty, by the same reasoning as the overload above. The end-time
            // adjustment that follows matches it.
            decimal start = Segments[0].StartTime;
            decimal end = Segments[0].EndTime;
            for (int i = 1; i < this.Segments.Count; i++)
            {
                if (this.Segments[i].StartTime > start)
                {
                    start = this.Segments[i].StartTime;
                    end = this.Segments[i].EndTime;
                }
                else
                {
                    if (this.Segments[i].EndTime <= end)
                    {
                        end += 0.001m;
                        this.Segments[i].EndTime = end;
                    }
                    else
                    {
                        end = this.Segments[i].EndTime;
                    }
                }
            }

            return this.Events.Count;
        }

        //----------------------------------------------------
        /// <summary>
        /// Find Collision Energy of channel(s) in an MRM event.
        /// 
        /// </summary>
        /// <param name="eventNumber"></param>
        /// <param name="Q1value"></param>
        /// <param name="Q3value"></param>
        /// <param name="polarity"></param>
        /// <returns> Collision Energy of channel. -1 if it is not defined.</returns>
        public double CollisionEnergyFromEvent(int eventNumber, decimal Q1value, decimal Q3value, Polarity polarity)
        {
            // This method does not check 
            //      1) whether the given event number and Q1, Q3 data matches. (as of 08/11/2015)
            //      2) whether the channel actually exists or not (returns -1 in this case) (as of 10/11/2015)

            List<MrmChannel> found = Channels.FindAll(x => x.Q1 == Q1value && x.Q3 == Q3value && x.Polarity == polarity);
            // Matching uses Q1, Q3 and polarity only. Zero matches, and also several matches (e.g.
            // the same transition in two time windows), both give -1.
            if (found.Count == 1)
            {
                // up to this point, we don't assume multiple channels in an MRM transition.
                return found[0].Transition.CE;
            }
            else
            {
                return -1; // negative value means CE was not defined.  If channel is not found, it also return -1; 
            }
        }
    }
}
