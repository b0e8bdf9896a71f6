namespace Traces {
    /// <summary>
    /// Central location for hard-coded program constants
    /// </summary>
    internal static class Constants {
        /// <summary>
        /// Tolerance (in Thomsons) between a given Q1 value to itself.
        /// To determine DataContainingRegion oftrace
        /// </summary>
        public const double Q1Tolerance = 0.2;

        /// <summary>
        /// Tolerance (in Thomsons) between a given Q3 value to itself.
        /// To determine DataContainingRegion oftrace
        /// </summary>
        public const double Q3Tolerance = 0.2;

        /// <summary>
        /// Tolerance (in eV) between a given Collision Energy value to itself.
        /// To determine DataContainingRegion of trace
        /// </summary>
        public const double CETolerance = 0.2;

        /// <summary>
        /// Tolerance (in Thomsons) between a given m/z to itself across different files
        /// To determine DataContainingRegion of trace
        /// </summary>
        public const double MassTolerance = 0.2;

        /// <summary>
        /// Used to assigned max possible isotope peak height
        /// </summary>
        public const int DepthOfDeisotoping = 10;

    }
}
