/*
 * Gives one shared image per System.Drawing Color, with both lifetimes set to KeepAlways. Its
 * bitmap is built from the color by a helper. Color equality compares more than the ARGB value, so
 * a named color and the same ARGB value made with FromArgb are separate keys.
 */
using System.Collections.Generic;
using System.Drawing;

namespace CyvaNex
{
    public class DXImageColor : DXImage
    {
        static Dictionary<Color, DXImageColor> _ImagePerColor = new Dictionary<Color, DXImageColor>();

        public Color Color { get; private set; }

        public static DXImageColor GetImageColor(Color color)
        {
            // The lock on the type object is shared with OnUnloadBitmap, so lookups and removals
            // do not overlap.
            lock (typeof(DXImageColor))
            {
                DXImageColor img = null;
                if (!_ImagePerColor.TryGetValue(color, out img))
                {
                    img = new DXImageColor();
                    img.BitmapLife = TBitmapLife.KeepAlways;
                    img.GPULife = TGPULife.KeepAlways;
                    img.Color = color;
                    _ImagePerColor.Add(color, img);
                }
                return img;
            }
        }

        protected override Bitmap OnLoadBitmap()
        {
            return DXHelper_Image.FromColor(Color);
        }

        /// <summary>
        /// Unloading the bitmap removes the image from the cache. The next GetImageColor builds a
        /// new instance, while holders of this one can keep using it.
        /// </summary>
        protected override void OnUnloadBitmap()
        {
            lock (typeof(DXImageColor))
            {
                _ImagePerColor.Remove(Color);
            }
        }

        public override bool CanRegenerateBitmap => false;

        public override string ToString()
        {
            return $"{Color.ToString()} {Size.ToString()}";
        }
    }
}
