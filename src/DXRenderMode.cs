namespace CyvaNex
{
    /// <summary>
    /// Rendering modes used on DXEngine, some of them used internally.
    /// </summary>
    public enum DXRenderMode
    {
        /// <summary>
        /// Used for common rendering of the game.
        /// </summary>
        Normal,

        /// <summary>
        /// Used by ilumination manager.
        /// </summary>
        Ilumination,

        /// <summary>
        /// Used by RenderToBitmap parts of the library.
        /// </summary>
        RenderToBitmap,

        /// <summary>
        /// Used by RenderToTexture parts of thr library
        /// </summary>
        RenderToTexture,

        /// <summary>
        /// Used by game for post processing effect first pass.
        /// </summary>
        PostProcessingFirstPass,

        /// <summary>
        /// Used by game for post processing effect second pass.
        /// </summary>
        PostProcessingSecondPass
    }

}
