/*
 * Parses an instrument scan filter string into ionization mode, polarity, scan type, source CID
 * and a list of mass ranges. Setting FilterString to a different value clears the parsed state
 * with InitParams and then runs ParseFilterString, so the derived values track each new string.
 * Assigning the same string again does nothing. The derived properties have private setters and
 * are changed only by parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Traces.Thermo;

namespace Traces.Thermo
{
    public class ThermoScanFilter
    {
        #region properties
        public string FilterString
        {
            get { return _FilterString; }
            set
            {
                if (_FilterString != value)
                {
                    _FilterString = value;
                    InitParams();
                    ParseFilterString();
                }
            }
        }

        public IonizationMode ionizationMode
        {
            get { return _ionizationMode; }
            private set 
            { 
                if (_ionizationMode != value)
                {
                    _ionizationMode = value;
                }
            }
        }

        public Polarity polarity
        {
            get { return _polarity; }
            private set
            {
                if (_polarity != value)
                {
                    _polarity = value;
                }
            }
        }

        public ScanType scanType
        {
            get { return _scanType; }
            private set
            {
                if (_scanType != value)
                {
                    _scanType = value;
                }
            }
        }

        public bool sourceCID
        {
            get { return _sourceCID; }
            private set
            {
                if (_sourceCID != value)
                {
                    _sourceCID = value;
                }
            }
        }

        public double sourceCIDValue
        {
            get { return _sourceCIDValue; }
            private set
            {
                if (_sourceCIDValue != value)
                {
                    _sourceCIDValue = value;
                }
            }
        }
        #endregion
        #region local values
        // based on user input
        private string _FilterString = "";
        private IonizationMode _ionizationMode;
        private Polarity _polarity = Polarity.NotDefined;
        private ScanType _scanType;
        private double SrmQ1;
        private List<MassRange> SrmQ3s = new List<MassRange>();
        private bool _sourceCID;
        private double _sourceCIDValue;
        #endregion

        /// <summary>
        /// An empty filterString equals the initial value, so the setter skips both reset and
        /// parse, and the fields keep their declared defaults.
        /// </summary>
        public ThermoScanFilter(string filterString)
        {
            FilterString = filterString;
        }
        /// <summary>
        /// Resets everything parsed from the previous filter string.
        /// </summary>
        private void InitParams()
        {
            _ionizationMode = IonizationMode.NotDefined;
            _polarity = Polarity.NotDefined;
            _scanType = ScanType.NotDefined;
            SrmQ1 = 0;
            SrmQ3s.Clear();
            _sourceCID = false;
            _sourceCIDValue = 0;
        }

        private void ParseFilterString()
        {
            /* MSRangeString Examples
                FTMS + p ESI Full ms [97.22-1002.31]
                FTMS + p NSI SRM ms2 649.7820@hcd29.00 [186.22-1126.96]
                FTMS + p nano NSI Full cnl ms3 250.12500 -26.01786@hcd27.00 445.23591 -18.00560@hcd27.00 211.11700 [113.33-1100.00]
                FTMS + p nano NSI sid=15 Full ms [600.00-2000.00]
                FTMS + p nano NSI Full ms2 487.2567@hcd35.00 [100.00-1200.00]
                FTMS + c NSI Full ms [300.00-1800.00]
            */
            foreach(var item in _FilterString.Split(' '))
            {
                if (item == "ESI") { ionizationMode = IonizationMode.ESI; }
                if (item == "APCI") { ionizationMode = IonizationMode.APCI; }

                if (item == "+") { polarity = Polarity.Positive; }
                if (item == "-") { polarity = Polarity.Negative; }

                if (item == "SRM") { scanType = ScanType.SRM; }

                double dbresult;
                var ok = double.TryParse(item, out dbresult);
                if (ok) { SrmQ1 = dbresult; }

                // "sid=15" gives sourceCID true and the value 15. Only the first three characters
                // are compared, and parsing starts after the fourth, which skips the '='.
                if (item.Length > 4 && item.Substring(0, 3) == "sid")
                {
                    sourceCID = true;
                    var cidParsed = double.TryParse(item.Substring(4,item.Length - 4), out dbresult);
                    if (cidParsed) { sourceCIDValue = dbresult; }
                }
            }

            // The text between the last '[' and the next ']' is split on ", " into ranges, so
            // "[97.22-1002.31]" gives a single range from 97.22 to 1002.31.
            var result = _FilterString.Split('[').Last().Split(']').First().Split(new string[]{", "},StringSplitOptions.None);
            foreach(var range in result)
            {
                // Only the first two pieces around '-' are used, and a bound that fails to parse
                // is left at 0.
                var ranges = range.Split('-');
                decimal start = new decimal();
                decimal.TryParse(ranges[0],out start);
                decimal end = new decimal();
                decimal.TryParse(ranges[1],out end);

                SrmQ3s.Add(new MassRange(start,end));
            }
        }
    }
}
