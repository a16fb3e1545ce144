namespace CyvaNex
{
    /// <summary>
    /// Represents type of entity visibility
    /// </summary>
    public enum DXTypeOfEntityVisibility : byte
    {
        /// <summary>
        /// The explicit byte values may be stored, so they must not change.
        /// </summary>
        Always = 0,
        OnlyInDesigner = 1
    }
}
