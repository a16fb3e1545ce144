using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace CyvaNex
{
    /// <summary>
    /// Interface to implement video demuxing library.
    /// </summary>
    public interface IDXVideo
    {
        /// <summary>
        /// Opens an especific video file.
        /// </summary>
        /// <param name="fileName">Video filename.</param>
        /// <param name="size">Resulting size.</param>
        /// <param name="onFrame">Method to take returned value.</param>
        /// <param name="format">Returned frames pixel format.</param>
        /// <returns>A video handle.</returns>
        object Open(string fileName, Size size, Action<Bitmap> onFrame, PixelFormat format = PixelFormat.Format24bppRgb);

        /// <summary>
        /// Closes an especific video file.
        /// </summary>
        /// <param name="handle">Video handle.</param>
        void Close(object handle);

        /// <summary>
        /// Get video frame size.
        /// </summary>
        /// <param name="handle">Video handle.</param>
        /// <returns>Frame size.</returns>
        Size GetFrameSize(object handle);

        /// <summary>
        /// Gets frames count.
        /// </summary>
        /// <param name="handle">Video handle.</param>
        /// <returns>Frames count.</returns>
        int GetFramesCount(object handle);

        /// <summary>
        /// Gets an specific frame bitmap.
        /// </summary>
        /// <param name="handle">Video handle.</param>
        /// <param name="nFrame">Frame to get.</param>
        /// <returns>A bitmap.</returns>
        Bitmap GetFrame(object handle, int nFrame);

        /// <summary>
        /// Plays a video.
        /// </summary>
        /// <param name="handle">Video handle.</param>
        /// <param name="loop">True if loop.</param>
        void Play(object handle, bool loop = false);

        /// <summary>
        /// Stops a video.
        /// </summary>
        /// <param name="handle">Video handle.</param>
        void Stop(object handle);

        /// <summary>
        /// Play a video using fullscreen.
        /// </summary>
        /// <param name="fileName">File videoname.</param>
        /// <param name="onFinish">On video finish method.</param>
        void PlayFullScreenVideo(String fileName, Action onFinish);

        /// <summary>
        /// Stops fullscreen video.
        /// </summary>
        void StopFullScreenVideo();
    }
}
