/*
 * Enumerations for values read from chromatogram text exports, each with NotDefined as the
 * fallback for missing or unrecognized input.
 */
namespace Traces.MU {
    
    internal enum ScanType {
        Scan,
        SIM,
        SRM,
        NotDefined
    }
    internal enum TimeUnit {
        Minutes,
        Seconds,
        NotDefined
    }
    internal enum ChromType {
        BasePeakChromatogram,
        TIC,
        Range,
        NotDefined
    }
    internal enum HeaderType {
        Information,
        MS_Chromatogram,
        NotDefined
    }
}
