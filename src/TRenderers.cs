using System.Collections.Generic;

namespace CyvaNex
{
    /// <summary>
    /// List of available renderers
    /// </summary>
    public enum TRenderers
    {
        /// <summary>
        /// The explicit values may be persisted in settings, so they must not change.
        /// </summary>
        SlimDX=0,
        OpenGL=1,
        OpenGL_ES=2,
        NULL=3,
        GDI=4
    }
}
