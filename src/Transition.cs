/*
 * Holds a transition made of two non-negative values Q1 and Q3, an optional CE and a polarity. It
 * formats the transition as text and matches it against IntegrationTarget lists, either exactly or
 * within a TransitionTolerance. The Q1 and Q3 setters clamp negatives to zero and the CE setter
 * stores the absolute value. So the -1 that CE-less constructors write straight into the field is
 * the only negative CE, and CE_String and IsSimilarTo treat it as no CE. Equality, hashing and
 * ordering use all four members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces
{
    public class Transition : IComparable<Transition>, IEquatable<Transition>
    {
        private double _Q1;
        private double _Q3;
        private double _CE;
        public double Q1 { get { return _Q1; } set { _Q1 = value < 0 ? 0 : value; } }
        public double Q3 { get { return _Q3; } set { _Q3 = value < 0 ? 0 : value; } }
        public double CE { get { return _CE; } set { _CE = value < 0 ? -value : value; } }

        public Polarity Polarity { get; set; }

        /// <summary>
        /// With Positive polarity, Q1 500.2, Q3 300.1 and CE 25 this yields (+)500.2&gt;300.1@25V;
        /// with a negative CE the @...V part is left off.
        /// </summary>
        public string TransitionString => "(" + PolarityString_Single + ")" + Q1.ToString() + ">" + Q3.ToString() + CE_String;

        public string PolarityString => Polarity.ToString();

        public string PolarityString_Single
        {
            get
            {
                string result = "";
                switch (Polarity)
                {
                    case Polarity.Positive:
                        result = "+";
                        break;
                    case Polarity.Negative:
                        result = "-";
                        break;
                    case Polarity.NotDefined:
                        result = "?";
                        break;
                    // Any other Polarity value leaves the symbol empty.
                    default:
                        break;
                }
                return result;
            }
        }

        public string CE_String => CE < 0 ? "" : "@" + CE.ToString() + "V";

        public Transition(double Q1, double Q3)
        {
            this.Q1 = Q1;
            this.Q3 = Q3;
            // Written to the field directly because the CE setter would turn -1 into 1.
            this._CE = -1;
            this.Polarity = Polarity.NotDefined;
        }

        public Transition(double Q1, double Q3, Polarity Polarity)
        {
            this.Q1 = Q1;
            this.Q3 = Q3;
            this._CE = -1;
            this.Polarity = Polarity;
        }

        public Transition(double Q1, double Q3, double CE)
        {
            this.Q1 = Q1;
            this.Q3 = Q3;
            this.CE = CE;
            this.Polarity = Polarity.NotDefined;
        }

        public Transition(double Q1, double Q3, double CE, Polarity Polarity)
        {
            this.Q1 = Q1;
            this.Q3 = Q3;
            this.CE = CE;
            this.Polarity = Polarity;
        }

        /// <summary>
        /// Q1 and Q3 must each lie in the inclusive band around this transition, and the polarities
        /// must be equal; a null tolerance uses the defaults, so Q1 500 accepts 499.8 through
        /// 500.2. CE passes when compareCE is false, when both CEs are negative, or when it falls
        /// in the band. When this transition has CE -1, the band is taken around -1, so a CE of 0
        /// passes with tolerance 1.
        /// </summary>
        public bool IsSimilarTo(Transition another, TransitionTolerance tolerance = null, bool compareCE = true)
        {
            if (tolerance == null) tolerance = new TransitionTolerance();
            double Q1 = tolerance.Q1;
            double Q3 = tolerance.Q3;
            double CE = tolerance.CE;

            if (((another.Q1 <= this.Q1 + Q1) && (another.Q1 >= this.Q1 - Q1)) &&
                 ((another.Q3 <= this.Q3 + Q3) && (another.Q3 >= this.Q3 - Q3)) && (another.Polarity == this.Polarity))
            {
                if (!compareCE) return true;
                if ((this.CE < 0) && (another.CE < 0)) return true;
                if ((another.CE <= this.CE + CE) && (another.CE >= this.CE - CE)) return true;
                return false;
            }
            return false;
        }

        public IEnumerable<IntegrationTarget> FindTargets(IEnumerable<IntegrationTarget> targets)
            => targets.Where(target => target.Transition.Equals(this));

        /// <summary>
        /// Null or empty targets give null rather than an empty sequence, and a null tolerance
        /// throws only when there are targets. Each target's transition is the reference that this
        /// one must fit around, and the filtering is lazy.
        /// </summary>
        public IEnumerable<IntegrationTarget> FindTargetsWithTolerance(IEnumerable<IntegrationTarget> targets, TransitionTolerance tolerance,
            bool compareCE = true)
        {
            if ((targets != null) && (targets.Count() > 0))
            {
                if (tolerance == null) throw new ArgumentNullException("parameter tolerance was null");
                return targets.Where(target => target.Transition.IsSimilarTo(this, tolerance, compareCE));
            }
            return null;
        }

        public bool Equals(Transition another)
        {
            return (Q1 == another.Q1) && (Q3 == another.Q3) && (CE == another.CE) && (Polarity == another.Polarity);
        }

        public override int GetHashCode()
        {
            return Q1.GetHashCode() ^ Q3.GetHashCode() ^ CE.GetHashCode() ^ Polarity.GetHashCode();
        }

        /// <summary>
        /// Sorts by Q1, then Q3, then CE, then polarity, so a transition with CE -1 comes before
        /// the same one with any real CE.
        /// </summary>
        public int CompareTo(Transition other)
        {
            if (other == null) throw new ArgumentNullException();
            if (Q1 != other.Q1) return Q1.CompareTo(other.Q1);
            if (Q3 != other.Q3) return Q3.CompareTo(other.Q3);
            if (CE != other.CE) return CE.CompareTo(other.CE);
            if (Polarity != other.Polarity) return Polarity.CompareTo(other.Polarity);
            return 0;
        }
    }
}
