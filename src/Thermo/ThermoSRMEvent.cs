/*
 * Plain record of one SRM scan event parsed from a method listing. -1 marks unset numbers, while
 * both peak widths start at 0.7.
 */
namespace Traces.Thermo
{
    public class ThermoSRMEvent
    {
        public DataType DataType;
        public int EventNo = -1;
        public Polarity Polarity = Polarity.NotDefined;
        public double Q1 = -1;
        public double Q3 = -1;
        public double CE = -1;
        public double ScanWidth = -1;
        public double DwellTime = -1;
        public double Q1PW = 0.7;
        public double Q3PW = 0.7;
        public double TubeLens = -1;
        public double SkimmerOffset = -1;
        public ThermoSRMEvent() { }
    }
}
