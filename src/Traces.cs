namespace Traces {
    /// <summary>
    ///     Specifies the polarity of the data.
    /// </summary>
    public enum Polarity {
        /// <summary>
        ///     Indicates positive polarity
        /// </summary>
        Positive,
        /// <summary>
        ///     Indicates negative polarity
        /// </summary>
        Negative,
        /// <summary>
        /// not defined
        /// </summary>
        NotDefined
    }

    /// <summary>
    /// Set of strategies to perform de-isotoping
    /// </summary>
    public enum DeisotopeStrategy {
        /// <summary>
        /// Perform de-isotoping conservatively
        /// </summary>
        Defensive,

        /// <summary>
        /// Perform a more aggressive de-isotoping
        /// </summary>
        Aggressive
    }

    /// <summary> 
    /// The kind of integration target.
    /// </summary> 
    public enum IntegrationTargetType { 
        /// <summary> A channel </summary> 
        Channel, 
        /// <summary> A reference </summary> 
        Reference, 
        /// <summary> A target </summary>   
        Target, 
        /// <summary> Not defined </summary> 
        NotDefined
    }
    /// <summary>
    /// The normalization applied to an integration target.
    /// </summary>
    public enum IntegrationTargetNormalizationType {
        /// <summary> 
        /// No normalization
        /// </summary> 
        None,

        /// <summary> 
        /// Normalization by total signal
        /// </summary> 
        ByTotalSignal,

        /// <summary> 
        /// Normalization by internal standard
        /// </summary> 
        ByInternalStandard
    }

    /// <summary>
    /// The type of the data file (i.e. Standard, QC, Blank etc).
    /// </summary>
    public enum DataFileType {
        /// <summary>
        /// the data file is for standard
        /// </summary>
        Standard,

        /// <summary>
        /// the data file is for QC
        /// </summary>
        QC,

        /// <summary>
        /// the data file is for Blank
        /// </summary>
        Blank,

        /// <summary>
        /// the data file is for Unknown sample
        /// </summary>
        Unknown
    }

    /// <summary> 
    /// The time window used for a custom display.
    /// </summary> 
    public enum CustomDisplayTimeWindowType {
        /// <summary> The region that contains data </summary> 
        DataContainingRegion, 
        /// <summary> The integration time window </summary> 
        IntegrationTimeWindow, 
        /// <summary> The integration time window with a margin </summary> 
        IntegrationTimeWindowWithMargin
    }
}
