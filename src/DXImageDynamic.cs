/*
 * Builds its bitmap by calling the supplied function on each load. Because it can regenerate,
 * LoadTextureInGPU frees the bitmap after upload, and the function runs again whenever the pixels
 * are needed.
 */
using System;
using System.Drawing;

namespace CyvaNex
{
    public class DXImageDynamic : DXImage
    {
        Func<Bitmap> _GenerateBitmapFunc;

        public DXImageDynamic(Func<Bitmap> generateBitmapFunc)
        {
            _GenerateBitmapFunc = generateBitmapFunc;
        }

        protected override Bitmap OnLoadBitmap()
        {
            return _GenerateBitmapFunc();
        }

        /// <summary>
        /// Also lets SetBitmap recover from a disposed bitmap by calling the function again.
        /// </summary>
        public override bool CanRegenerateBitmap => true;

        public override string ToString()
        {
            return $"{"Dynamic"} {Size.ToString()}";
        }
    }
}
