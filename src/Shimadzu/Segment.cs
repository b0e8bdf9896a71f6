using System.Collections.Generic;

namespace Traces.Shimadzu
{
    /// <summary>
    /// Provides a set of MrmEvents.
    /// </summary>
    public class Segment {
        private decimal _endtime;

        private const int maxChannelCount = 80;

        /// <summary>
        /// Gets the list of "MrmEvent"/segment.
        /// </summary>
        public List<MrmEvent> Events { get; private set; }
        /// <summary>
        /// Gets the value of "start time"/segment.
        /// </summary>
        public decimal StartTime { get; private set; }

        /// <summary>
        /// Gets or sets the value of "end time"/segment.
        /// </summary>
        public decimal EndTime {
            get { return _endtime; }
            set {
                _endtime = value;
                // Pushes the new end time down to every held event, so that later AddMrmEvent
                // calls still compare equal end times.
                foreach (MrmEvent mrmE in Events) mrmE.EndTime = value;
            }
        }

        /// <summary>
        /// Gets the total channel number.
        /// </summary>
        public int ChannelCount {
            // Recomputed on every read by summing channels over all events; nothing is cached.
            get {
                int count = 0;
                foreach (MrmEvent mrmE in Events) count += mrmE.Channels.Count;
                return count;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Segment" /> class.
        /// </summary>
        /// <param name="startTime">The value of "start time" of the new instance.</param>
        /// <param name="endTime">The value of "end time" of the new instance.</param>
        public Segment(decimal startTime, decimal endTime) {
            Events = new List<MrmEvent>();
            StartTime = startTime;
            // Sets the field directly because the EndTime setter would walk Events before the list
            // holds anything.
            _endtime = endTime;
        }

        /// <summary>
        /// Add a MrmEvent to the list of MrmEvents stored in this object; returns true 
        /// when the MrmEvent was added; returns false when the MrmEvent was wasn't added  
        /// and it is because over 80 channels will be included if the event is added.
        /// </summary>
        /// <param name="e">A MrmEvent.</param>
        public bool AddMrmEvent(MrmEvent e) {
            // Accepts only events whose start and end times match this segment exactly. The limit
            // counts channels already held, the new event's channels, and one extra per event
            // including the new one; for example 3 events holding 70 channels plus a new 5-channel
            // event gives 70 + 5 + 4 = 79, which is accepted.
            if ((e.StartTime == StartTime) && (e.EndTime == EndTime) && 
                    (((e.Channels.Count + ChannelCount + Events.Count + 1) <= maxChannelCount))) {
                Events.Add(e);
                return true;
            } else {
                return false;
            }
        }
    }
}
