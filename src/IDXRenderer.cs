using System.Collections.Generic;
using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Interface used by DXEngine to manage rendering.
    /// </summary>
    public interface IDXRenderer
    {
        /// <summary>
        /// Maximum texture size supported.
        /// </summary>
        Size MaxTextureSize { get; }

        /// <summary>
        /// Available texture memory.
        /// </summary>
        long AvailableTextureMemory { get; }

        /// <summary>
        /// Renderer state.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// The control type depends on the renderer implementation; FinishRenderer releases what
        /// this sets up.
        /// </summary>
        void InitRenderer(object control);
        void FinishRenderer();

        /// <summary>
        /// Each StartScene must pair with FinishScene. A null target presumably means rendering to
        /// the screen, but this depends on the implementation.
        /// </summary>
        void StartScene(DXScene scene, Color backColor, DXImageNativeTexture target);
        void FinishScene();

        /// <summary>
        /// Reset vars after game parameters changed (like resolution)
        /// </summary>
        void ScreenParametersChanged();

        void DrawObject(DXObject o);
        /// <summary>
        /// Passing null removes the scissor rectangle.
        /// </summary>
        void SetScissorRect(Rectangle? rect);

        /// <summary>
        /// Takes the object previously returned by LoadImage for that texture.
        /// </summary>
        void UnloadImage(object texture);
        object LoadImage(DXImage image);

        Bitmap CaptureScreen(Size? size = null);
        Bitmap BitmapFromTexture(DXImage image);

        List<DXDisplayMode> GetDisplayModes(int nMonitor);
        DXDisplayMode GetScreenDisplayMode(int nMonitor);
        string GetGPUsInfo();
        Size SelectResolution(Size size);
    }
}
