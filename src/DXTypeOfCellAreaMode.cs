namespace CyvaNex
{
    /// <summary>
    /// Available modes to select cell based on area.
    /// </summary>
    public enum DXTypeOfCellAreaMode : System.Int16
    {
        /// <summary>
        /// The values do not follow declaration order; MaxArea is 2 and MinArea is 1.
        /// </summary>
        RoundedArea = 0,
        MaxArea = 2,
        MinArea = 1
    }
}
