/*
 * Holds a mutable pair of start and end times with a derived center and width. It raises
 * PropertyChanged only when a bound actually changes. Windows compare equal on both bounds, either
 * through the instance or as an equality comparer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Traces
{
    public class TimeWindow : INotifyPropertyChanged, IEquatable<TimeWindow>, IEqualityComparer<TimeWindow>
    {
        private double _start;
        private double _end;

        public event PropertyChangedEventHandler PropertyChanged;
        private static readonly PropertyChangedEventArgs startPropertyChanged = new PropertyChangedEventArgs("start");
        private static readonly PropertyChangedEventArgs endPropertyChanged = new PropertyChangedEventArgs("end");

        /// <summary>
        /// The cached event args are shared by all instances. Assigning an equal value fires
        /// nothing, so Set(3, 5) on a window already spanning 3 to 5 notifies no one.
        /// </summary>
        public double start { get { return _start; } set { if (_start != value) { _start = value; PropertyChanged?.Invoke(this, startPropertyChanged); } } }

        public double end { get { return _end; } set { if (_end != value) { _end = value; PropertyChanged?.Invoke(this, endPropertyChanged); } } }

        /// <summary>
        /// No order between the bounds is kept, so a window from 5 to 3 has center 4 and width -2.
        /// </summary>
        public double center { get { return (start + end) / 2.0; } }

        public double width { get { return end - start; } }

        public void Set(TimeWindow tw)
        {
            if (tw != null)
            {
                // The end is read before start is written, so handlers run by the start
                // notification cannot change which end gets copied; a null window is ignored.
                var s = tw.end;
                start = tw.start;
                end = s;
            }
        }

        public void Set(double starttime, double endtime)
        {
            start = starttime; end = endtime;
        }

        public bool Equals(TimeWindow other)
        {
            return (this.start == other.start) && (this.end == other.end);
        }

        public override int GetHashCode()
        {
            return this.start.GetHashCode() ^ this.end.GetHashCode();
        }

        public bool Equals(TimeWindow x, TimeWindow y)
        {
            return (x.start == y.start) && (x.end == y.end);
        }

        public int GetHashCode(TimeWindow obj)
        {
            if (obj == null) return 0;
            return obj.start.GetHashCode() ^ obj.end.GetHashCode();
        }
    }
}
