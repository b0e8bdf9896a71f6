/*
 * Stores a decimal mass interval as low and high bounds and derives its centre and width from
 * them.
 */
using System;
using System.Linq;

namespace Traces
{
    public class MassRange
    {
        private decimal _LowMass;
        private decimal _HighMass;

        public decimal LowMass
        {
            get
            {
                return _LowMass;
            }
            set
            {
                if(_LowMass != value)
                {
                    _LowMass = value;
                }
            }
        }

        public decimal HighMass
        {
            get
            {
                return _HighMass;
            }
            set
            {
                if (_HighMass != value)
                {
                    _HighMass = value;
                }
            }
        }

        public decimal CenterMass
        {
            get
            {
                return (_LowMass + _HighMass) / 2;
            }
        }

        public decimal Width
        {
            get
            {
                return _HighMass - _LowMass;
            }
        }

        /// <summary>
        /// The bounds may be passed in either order: (500.2, 499.8) stores 499.8 and 500.2, giving
        /// Width 0.4 and CenterMass 500.0. The setters assign without reordering.
        /// </summary>
        public MassRange(decimal mass1, decimal mass2)
        {
            _HighMass = Math.Max(mass1, mass2);
            _LowMass = Math.Min(mass1, mass2);
        }
    }
}
