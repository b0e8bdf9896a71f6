/*
 * Pairs a transition with an optional start and end time; equality compares only the transitions,
 * so the times are ignored.
 */
using System;

namespace Traces
{
    public class ChromChannel : IEquatable<ChromChannel>
    {
        public ChromChannel(Transition tr, double? st = null, double? et = null)
        {
            transition = tr;
            starttime = st;
            endtime = et;
        }
        Transition transition;
        double? starttime;
        double? endtime;

        public bool Equals(ChromChannel other)
        {
            return transition.Equals(other.transition);
        }
    }
}
