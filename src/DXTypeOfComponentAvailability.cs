namespace CyvaNex
{
    /// <summary>
    /// Represents type of component availability in game and designer
    /// </summary>
    public enum DXTypeOfComponentAvailability : byte
    {
        /// <summary>
        /// The explicit byte values may be stored, so they must not change.
        /// </summary>
        Always = 0,
        OnlyInGame = 1,
        OnlyInDesigner = 2
    }
}
