/*
 * Holds one Shimadzu MRM channel row as a string-to-string dictionary, with typed properties that
 * parse a value when it is read and write its text back when it is set. A write overwrites the key
 * if it is present and adds it if not. The constructor is private, so instances come only from
 * CreateMrmChannelFromParams. That method copies the input row, fills the typed fields with parsed
 * values or defaults, forces a few fixed columns, and returns null when CheckIntegrity rejects the
 * channel. Equality compares the Transition together with the start and end times.
 */
using System;
using System.Collections.Generic;

namespace Traces.Shimadzu
{
    // A class for mid-level structured data for MrmChannel.
    // It has three basic functionalities : 
    //      1) Hold information specific for Shimadzu MRM channel list. The name of these information
    //         is defiend by MrmChannelConstant class. 
    //      2) Provide essential Q1 and Q3 transition information. 
    //      3) Provide getter and setter of major transition information from a dictionary
    public class MrmChannel : IEquatable<MrmChannel>
    {
        //  Event number to be used in Shimadzu triple quad. 
        public int Event { 
            get {
                // int.Parse throws when the key is missing or its text is not an integer. The
                // factory always stores an integer string here, so this read is safe for channels
                // it returns.
                return int.Parse(this.Parameters["Event"]);
            } 
            // This setter is public, unlike most others, so a schedule can renumber the events of
            // channels it already holds.
            set {
                if (this.Parameters.ContainsKey("Event"))
                {
                    this.Parameters["Event"] = value.ToString();
                }
                else
                {
                    // The pair form of Add throws on a duplicate key, which is why ContainsKey is
                    // checked first; the same upsert pattern repeats in every setter below.
                    this.Parameters.Add(new KeyValuePair<string,string>("Event", value.ToString()));
                }
            }
        }

        //  Compound Name associated with the transition 
        public string Name {
            get
            {
                // The indexer throws KeyNotFoundException if "Name" is absent; the factory always
                // writes this key, even as an empty string.
                return this.Parameters["Name"];
            }
            private set {
                if (this.Parameters.ContainsKey("Name"))
                {
                    this.Parameters["Name"] = value;
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Name", value));
                }
            }
        }

        //  Compound Class defined by Shimadzu
        public string Class
        {
            get
            {
                return this.Parameters["Class"];
            }
            private set
            {
                if (this.Parameters.ContainsKey("Class"))
                {
                    this.Parameters["Class"] = value;
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Class", value));
                }
            }
        }

        //  Compound Subclass defined by Shimadzu
        public string Subclass
        {
            get
            {
                return this.Parameters["Subclass"];
            }
            private set
            {
                if (this.Parameters.ContainsKey("Subclass"))
                {
                    this.Parameters["Subclass"] = value;
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Subclass", value));
                }
            }
        }

        //  Transition generator to combine Q1, Q3 and Collision Energy
        public Transition Transition
        {
            get
            {
                // transition class uses double, not decimal.
                return new Transition((double)Q1, (double)Q3, (double)CE, Polarity);
            }
            set
            {
                // The explicit double-to-decimal casts throw OverflowException for NaN, infinity
                // or values outside the decimal range. Each value goes through the private
                // setters, so it lands in Parameters as text.
                this.Q1 = (decimal) value.Q1;
                this.Q3 = (decimal) value.Q3;
                this.CE = (decimal) value.CE;
                this.Polarity = value.Polarity;
            }
        }
        
        //  Polarity for Triple Quad MS to operate
        public Polarity Polarity
        {
            get
            {
                // The stored value is the enum's integer as text. The cast does not check that the
                // number is a defined Polarity member.
                return (Polarity)int.Parse(this.Parameters["Polarity"]);
            }
            private set
            {
                if (this.Parameters.ContainsKey("Polarity"))
                {
                    this.Parameters["Polarity"] = ((int)value).ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Polarity", ((int)value).ToString()));
                }
            }
        }

        //  1st stage mass
        public decimal Q1
        {
            get
            {
                // The value lives under the column name "m/z(1)". MrmSchedule maps a "Q1" header
                // onto this key so that both spellings reach here.
                return decimal.Parse(this.Parameters["m/z(1)"]);
            }
            private set
            {
                if (this.Parameters.ContainsKey("m/z(1)"))
                {
                    this.Parameters["m/z(1)"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("m/z(1)", value.ToString()));
                }   
            }
        }

        //  3rd stage mass
        public decimal Q3
        {
            get
            {
                // The third-stage mass is stored under "m/z(2)", and a "Q3" header is mapped to it
                // the same way.
                return decimal.Parse(this.Parameters["m/z(2)"]);
            }
            private set
            {
                if (this.Parameters.ContainsKey("m/z(2)"))
                {
                    this.Parameters["m/z(2)"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("m/z(2)", value.ToString()));
                }
            }
        }

        //  Collision energy
        public decimal CE 
        { 
            get
            {
                decimal result;
                // Unlike the other numeric getters, unparseable text yields 0 here instead of an
                // exception. A missing key still throws from the indexer.
                if (decimal.TryParse(this.Parameters["Target Collision Energy"], out result))
                {
                    return result;
                }
                else
                {
                    return decimal.Zero;
                }
            }
            private set
            {
                if (this.Parameters.ContainsKey("Target Collision Energy"))
                {
                    this.Parameters["Target Collision Energy"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Target Collision Energy", value.ToString()));
                }
            }
        }

        //  Monitoring start time
        public decimal StartTime 
        { 
            get
            {
                // Both StartTime and EndTime must parse, because Equals and the schedule's event
                // grouping read them.
                return decimal.Parse(this.Parameters["Start Time"]);
            }
            private set
            {
                if (this.Parameters.ContainsKey("Start Time"))
                {
                    this.Parameters["Start Time"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Start Time", value.ToString()));
                }
            }
        }


        //  Monitoring end time
        public decimal EndTime
        {
            get
            {
                return decimal.Parse(this.Parameters["End Time"]);
            }
            // This setter is public so that MrmEvent.EndTime can push a changed event end time
            // into each of its channels.
            set
            {
                if (this.Parameters.ContainsKey("End Time"))
                {
                    this.Parameters["End Time"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("End Time", value.ToString()));
                }
            }
        }


        //  Pause time after each event. Normally Shimadzu system uses
        //  10 msec for pause time. 
        public decimal PauseTime
        {
            get
            {
                // The factory stores 10 here when the column is absent.
                return decimal.Parse(this.Parameters["Target Pause Time"]);
            }
            private set
            {
                if (this.Parameters.ContainsKey("Target Pause Time"))
                {
                    this.Parameters["Target Pause Time"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Target Pause Time", value.ToString()));
                }
            }
        }

        //  Dwell time of each channels. It is often called "Event time" too. 
        //  Normally Shimadzu system uses 100 or 300
        public decimal DwellTime
        {
            get
            {
                // The factory stores 100 here when the column is absent.
                return decimal.Parse(this.Parameters["Target Dwell Time"]);
            }
            private set
            {
                if (this.Parameters.ContainsKey("Target Dwell Time"))
                {
                    this.Parameters["Target Dwell Time"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Target Dwell Time", value.ToString()));
                }
            }
        }

        //  Retension time of the compound defined as the transition. 
        public decimal RetensionTime
        {
            get
            {
                // The factory stores 0.001 here when the column is absent.
                return decimal.Parse(this.Parameters["Ret. Time"]);
            }
            private set
            {
                if (this.Parameters.ContainsKey("Ret. Time"))
                {
                    this.Parameters["Ret. Time"] = value.ToString();
                }
                else
                {
                    this.Parameters.Add(new KeyValuePair<string,string>("Ret. Time", value.ToString()));
                }
            }
        }

        //  Acuutal raw string-string dictionary for the back end data container to deal with a variety of parameter names
        //  This property mirrors accurate value of above values. 
        public IDictionary<string, string> Parameters { get; private set; }

        
        //  Private constructor to call in CreateMrmChannelFromParams 
        private MrmChannel()
        {
            // The default string comparer is ordinal and case-sensitive, so "name" and "Name"
            // would be different keys.
            Parameters = new Dictionary<string, string>();
        }

        

        //##############################################################
        public bool Equals(MrmChannel other)
        {
            // A null argument is unequal. The other values are not compared, so two channels can
            // be equal even when their Name, Event or other columns differ.
            if (other == null)
                return false;

            // Transition carries Q1, Q3, CE and Polarity, so these three conditions cover all the
            // fields the schedule uses to place a channel.
            if (this.Transition.Equals(other.Transition)
                && this.StartTime == other.StartTime
                && this.EndTime == other.EndTime)
            {
                return true;
            }
            else
                return false;
        }

        //----------------------------------------------------
        // Q1 and Q3 are given in string format here to prevent parsing
        // error is given. The most of them are going to appear as "".
        /// <summary>
        /// Create MRM channel object from given parameters
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static MrmChannel CreateMrmChannelFromParams(IDictionary<string, string> info)
        {
            // Seeding Event, Class and Subclass with empty strings makes the copy loop below skip
            // those keys from info. The branches further down then set them explicitly.
            MrmChannel newChannel = new MrmChannel();
            newChannel.Parameters.Add(new KeyValuePair<string, string>("Event", ""));
            newChannel.Parameters.Add(new KeyValuePair<string, string>("Class", ""));
            newChannel.Parameters.Add(new KeyValuePair<string, string>("Subclass", ""));
            // Every other input column is copied unchanged, so extra columns such as Unit or
            // Comment stay in Parameters for export.
            foreach (var item in info)
            {
                if (!newChannel.Parameters.ContainsKey(item.Key))
                {
                    newChannel.Parameters.Add(item);
                }
            }
                      
            // Class, Subclass and Name are taken as raw text, and an absent column becomes an
            // empty string.
            if (info.ContainsKey("Class"))
                newChannel.Class = info["Class"];
            else
                newChannel.Class = "";

            if (info.ContainsKey("Subclass"))
                newChannel.Subclass = info["Subclass"];
            else
                newChannel.Subclass = "";

            if (info.ContainsKey("Name"))
                newChannel.Name = info["Name"];
            else
                newChannel.Name = "";

            // For example, "12" becomes 12, while "abc", "" or a missing column becomes 0.
            if (info.ContainsKey("Event"))
            {
                int num;
                if (int.TryParse(info["Event"], out num))
                {
                    newChannel.Event = int.Parse(info["Event"]);
                }
                else
                {
                    newChannel.Event = 0;
                }
            }
            else
            {
                newChannel.Event = 0;
            }

            // A parsed integer is cast to Polarity without a range check. Unparseable or missing
            // text becomes NotDefined, which CheckIntegrity then rejects.
            if (info.ContainsKey("Polarity"))
            {
                int num;
                if (int.TryParse(info["Polarity"], out num))
                {
                    newChannel.Polarity = (Polarity)int.Parse(info["Polarity"]);
                }
                else
                {
                    newChannel.Polarity = Traces.Polarity.NotDefined;
                }
            }
            else
            {
                newChannel.Polarity = Traces.Polarity.NotDefined;
            }

            // Missing or unparseable mass text becomes 0. For example, an empty "m/z(1)" gives Q1
            // = 0, and the factory then returns null.
            if (info.ContainsKey("m/z(1)"))
            {
                decimal num;
                if (decimal.TryParse(info["m/z(1)"], out num))
                {
                    newChannel.Q1 = decimal.Parse(info["m/z(1)"]);
                }
                else
                {
                    newChannel.Q1 = 0m;
                }
            }
            else
            {
                newChannel.Q1 = decimal.Zero;
            }

            if (info.ContainsKey("m/z(2)"))
            {
                decimal num;
                if (decimal.TryParse(info["m/z(2)"], out num))
                {
                    newChannel.Q3 = decimal.Parse(info["m/z(2)"]);
                }
                else
                {
                    newChannel.Q3 = 0m;
                }
            }
            else
            {
                newChannel.Q3 = decimal.Zero;
            }

            // A missing or unparseable collision energy also becomes 0, but CheckIntegrity does
            // not reject a zero CE, so the channel is still created.
            if (info.ContainsKey("Target Collision Energy"))
            {
                decimal num;
                if (decimal.TryParse(info["Target Collision Energy"], out num))
                {
                    newChannel.CE = decimal.Parse(info["Target Collision Energy"]);
                }
                else
                {
                    newChannel.CE = 0m;
                }
            }
            else
            {
                newChannel.CE = decimal.Zero;
            }

            // Start and end times default to 0 both when the column is absent and when it does not
            // parse.
            if (info.ContainsKey("Start Time"))
            {
                decimal num;
                if (decimal.TryParse(info["Start Time"], out num))
                {
                    newChannel.StartTime = decimal.Parse(info["Start Time"]);
                }
                else
                {
                    newChannel.StartTime = decimal.Zero;
                }
            }
            else
            {
                newChannel.StartTime = decimal.Zero;
            }

            if (info.ContainsKey("End Time"))
            {
                decimal num;
                if (decimal.TryParse(info["End Time"], out num))
                {
                    newChannel.EndTime = decimal.Parse(info["End Time"]);
                }
                else
                {
                    newChannel.EndTime = decimal.Zero;
                }
            }
            else
            {
                newChannel.EndTime = decimal.Zero;
            }

            // The absent and unparseable cases differ here: no column gives 10, while a column
            // holding "x" gives 0.
            if (info.ContainsKey("Target Pause Time"))
            {
                decimal num;
                if (decimal.TryParse(info["Target Pause Time"], out num))
                {
                    newChannel.PauseTime = decimal.Parse(info["Target Pause Time"]);
                }
                else
                {
                    newChannel.PauseTime = decimal.Zero;
                }
            }
            else
            {
                newChannel.PauseTime = 10m;
            }

            // The same split applies: no column gives 100, and an unparseable value gives 0.
            if (info.ContainsKey("Target Dwell Time"))
            {
                decimal num;
                if (decimal.TryParse(info["Target Dwell Time"], out num))
                {
                    newChannel.DwellTime = decimal.Parse(info["Target Dwell Time"]);
                }
                else
                {
                    newChannel.DwellTime = decimal.Zero;
                }
            }
            else
            {
                newChannel.DwellTime = 100m;
            }

            // A missing retention time becomes 0.001, and an unparseable one becomes 0.
            if (info.ContainsKey("Ret. Time"))
            {
                decimal num;
                if (decimal.TryParse(info["Ret. Time"], out num))
                {
                    newChannel.RetensionTime = decimal.Parse(info["Ret. Time"]);
                }
                else
                {
                    newChannel.RetensionTime = decimal.Zero;
                }
            }
            else
            {
                newChannel.RetensionTime = 0.001m;
            }

            foreach (var item in info)
            {
                if (!newChannel.Parameters.ContainsKey(item.Key))
                {
                    newChannel.Parameters.Add(new KeyValuePair<string, string>(item.Key, item.Value));
                }
            }

            // These lines make sure that Type, Acquisition Mode and Event Time will be in the right format.  
            // Even if wrong data will be given by the user, they will be replaced. 
            if (newChannel.Parameters.ContainsKey("Type"))
            {
                // These overwrites run after the copy loops, so the fixed values replace whatever
                // the input row held for these columns.
                newChannel.Parameters["Type"] = "3";
            }
            else
            {
                newChannel.Parameters.Add(new KeyValuePair<string, string>("Type", "3"));
            }

            if (newChannel.Parameters.ContainsKey("Acquisition Mode") )
            {
                newChannel.Parameters["Acquisition Mode"] = "15";
            }
            else
            {
                newChannel.Parameters.Add(new KeyValuePair<string,string>("Acquisition Mode","15"));
            }

            if (newChannel.Parameters.ContainsKey("Event Time"))
            {
                newChannel.Parameters["Event Time"] = "0.001";
            }
            else
            {
                newChannel.Parameters.Add(new KeyValuePair<string, string>("Event Time", "0.001"));
            }
                

            // A failed check returns null instead of throwing, so callers must test the result;
            // MrmSchedule adds only non-null channels.
            if (CheckIntegrity(newChannel))
                return newChannel;
            else
                return null;


        }

        //----------------------------------------------------
        /// <summary>
        /// This function checks whether a channel has enough
        /// information to be used in the actual experiment
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        private static bool CheckIntegrity(MrmChannel channel)
        {
            // Because of the factory's defaults, a zero Q1 or Q3 means that mass was missing or
            // unparseable. A negative mass still passes this test.
            if (channel.Transition.Q1 == 0 || channel.Transition.Q3 == 0 || channel.Transition.Polarity == Traces.Polarity.NotDefined)
            {
                return false;
            }

            // Only null fails here. An empty Name, which the factory writes when the column is
            // absent, passes.
            if (channel.Name == null)
            {
                return false;
            }

            return true;
        }

    }
}
