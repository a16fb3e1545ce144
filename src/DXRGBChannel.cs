namespace CyvaNex
{
    /// <summary>
    /// Channel type, used for bitmap operations.
    /// </summary>
    public enum DXRGBChannel
    {
        /// <summary>
        /// The values do not follow declaration order; code indexing by channel relies on the
        /// numbers, not on the order.
        /// </summary>
        Alpha=3,
        Red=2,
        Green=0,
        Blue=1
    }
}
