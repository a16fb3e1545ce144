namespace CyvaNex
{
    
    /// <summary>
    /// Pooled instances are reused, so OnPoolFree must clear any state that OnPoolNew will not set
    /// again.
    /// </summary>
    public interface IDXPoolable
    {
        /// <summary>
        /// Callback when a new instance of this entity is created
        /// </summary>
        void OnPoolNew();
        /// <summary>
        /// Callback when a old instance of this entity is released
        /// </summary>
        void OnPoolFree();
        

    }
}
