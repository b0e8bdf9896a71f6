namespace Traces.Utility {

    /// <summary> 
    /// An enumeration the type of weighted residual regressions 
    /// </summary> 
    public enum LSRWeighting {
        /// <summary> No weighting is performed </summary> 
        nothing,
        /// <summary> x-values weighted by x </summary> 
        X,
        /// <summary> y-values weighted by y </summary> 
        Y, 
        /// <summary> x-values weighted by x squared </summary> 
        XX, 
        /// <summary> y-values weighted by y squared </summary> 
        YY
    }
}
