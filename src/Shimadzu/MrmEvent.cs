using System;
using System.Collections.Generic;

namespace Traces.Shimadzu
{
    // A class to define a Mrm Event that is managed 
    // Although most of items are public and can be easily accessed, the intention
    // is that MrmSchedule controls them as a group. 
    public class MrmEvent : IComparable<MrmEvent>
    {
        //  A group of Mrm Channels included in this event
        public List<MrmChannel> Channels { get; private set; }

        //  Polarity of the event 
        public Polarity Polarity { get; private set; }

        //  Start time of the event 
        public decimal StartTime { get; private set; }

        //  End time of the event
        private decimal _endTime;
        public decimal EndTime 
        {
            // Event windows are identified by start, end and polarity. Changing EndTime rewrites
            // every member channel so channels and event stay consistent.
            get { return _endTime; }
            set
            {
                _endTime = value;
                // If the end time of an event is changed, the end time of all channels must be 
                // changed to avoid the violation
                foreach (var chnl in this.Channels)
                {
                    chnl.EndTime = this._endTime;
                }
            }
        }

        //  Constructor 
        public MrmEvent(Polarity polarity, decimal startTime = 0, decimal endTime = 0)
        {
            // Channels must exist before EndTime is assigned, because the EndTime setter loops
            // over it. Here that loop runs over an empty list.
            this.Channels = new List<MrmChannel>();
            this.Polarity = polarity;
            this.StartTime = startTime;
            this.EndTime = endTime;
        }

        //  Public method to add channel that follows a consistency rule
        public bool AddChannel(MrmChannel channel)
        {
            // Rejects channels of another polarity and returns false without adding them.
            if (this.Polarity != channel.Polarity)
            {
                return false;
            }

            // A Q1/Q3 pair may appear only once per event. A duplicate is refused regardless of
            // its other parameters.
            if (this.Channels.Find(x => x.Q1 == channel.Q1 && x.Q3 == channel.Q3) == null)
            {
                this.Channels.Add(channel);
                return true;
            }
            else
            {
                return false;
            }
        }

        //  Public method to remove channel that follows a consistency rule
        public int RemoveChannel(MrmChannel channel)
        {
            // Removes every channel with the same Q1/Q3 pair and returns how many were removed. A
            // polarity mismatch removes nothing and returns 0.
            if (channel.Polarity != this.Polarity)
                return 0;

            return this.Channels.RemoveAll(x => x.Q1 == channel.Q1 && x.Q3 == channel.Q3);
        }

        /// <summary>
        /// Orders by polarity, then start time, then end time, the same keys AssignChannelsToEvents
        /// sorts by. Channels do not affect the order.
        /// </summary>
        public int CompareTo(MrmEvent other)
        {
            if (this.Polarity != other.Polarity)
                return this.Polarity.CompareTo(other.Polarity);

            if (this.StartTime != other.StartTime)
                return this.StartTime.CompareTo(other.StartTime);

            if (this.EndTime != other.EndTime)
                return this.EndTime.CompareTo(other.EndTime);

            return 0;
        }
    }
}
