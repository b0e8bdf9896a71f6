/*
 * Holds an array of raw times and a sorted anchor map. Each index lookup passes the raw time at
 * that index, together with the anchors, to Points.Lerp, so the corrected values are worked out on
 * every read and never stored.
 */
using Traces.Utility;
using System.Collections.Generic;

namespace Traces
{
    public class CorrectedTime
    {
        

        private double[] _originalTime;
        private SortedDictionary<double, double> _anchors;
        public SortedDictionary<double, double> Anchors
        {
            get { return _anchors; }
            private set
            {
                if (value != _anchors)
                    _anchors = value;
            }
        }
         
        public CorrectedTime(double[] originalTime, SortedDictionary<double, double> anchors)
        {
            _originalTime = originalTime;
            Anchors = anchors;
        }
        /// <summary>
        /// Replaces the anchor map directly, so every later index lookup uses the new anchors.
        /// </summary>
        public void SetAnchors(SortedDictionary<double,double> anchors)
        {
            _anchors = anchors;
        }
        public double this[int i]
        {
            get
            {
                return Points.Lerp(_originalTime[i], _anchors, true);
            }
        }
    }

}
