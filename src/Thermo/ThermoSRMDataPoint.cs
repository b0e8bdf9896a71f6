/*
 * Plain record for one SRM intensity reading; -1 and NotDefined mark fields not yet filled.
 */
namespace Traces.Thermo
{
    public class ThermoSRMDataPoint
    {
        public int ScanType = -1;
        public int Segment = -1;
        public int ScanEventIndex = -1;
        public double RT = -1;
        public double Q1mz = -1;
        public double Q3mz = -1;
        public double CE = -1;
        public double Intensity = -1;
        public Polarity Polarity = Polarity.NotDefined;
        public ThermoSRMDataPoint() { }
    }
}
