namespace Traces.Formula {
    /// <summary>
    /// Specifies what the MS2 formula describes.
    /// </summary>
    public enum MS2FormulaType {
        /// <summary>
        /// Not defined
        /// </summary>
        NotDefined,

        /// <summary>
        /// The MS2 formula is the constant product
        /// </summary>
        ConstantProduct,

        /// <summary>
        /// The MS2 formula is the constant neutral loss
        /// </summary>
        ConstantNeutralLoss
    }
}
