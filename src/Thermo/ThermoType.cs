namespace Traces.Thermo {
    /// <summary>
    /// ThermoType enumerated type
    /// </summary>
    public enum ScanType {
        /// <summary>
        /// Not defined
        /// </summary>
        NotDefined,
        
        /// <summary>
        /// Q1 Mass Spectrometer
        /// </summary>
        Q1MS,
        
        /// <summary>
        /// Q3 Mass Spectrometer
        /// </summary>
        Q3MS,

        /// <summary>
        /// Single Ion Method
        /// </summary>
        SIM,

        /// <summary>
        /// Selected reaction Method
        /// </summary>
        SRM
    }

    /// <summary>
    /// ThermoType enumerated type
    /// </summary>
    public enum IonizationMode {
        /// <summary>
        /// Not defined
        /// </summary>
        NotDefined,

        /// <summary>
        /// ESI enumerated type
        /// </summary>
        ESI,

        /// <summary>
        /// APCI enumerated type
        /// </summary>
        APCI
    }
    /// <summary>
    /// Says whether spectra are stored as profile or centroided data.
    /// </summary>
    public enum DataType {
        /// <summary>
        /// Not defined
        /// </summary>
        NotDefined,

        /// <summary>
        /// Profile enumerated type
        /// </summary>
        Profile,

        /// <summary>
        /// Centroid enumerated type
        /// </summary>
        Centroid
    }
}
