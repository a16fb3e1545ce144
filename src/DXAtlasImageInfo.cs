/*
 * Holds rectangles, an offset and two ratios that describe an image's placement, and derives that
 * placement as fractions of OriginalArea.
 */
namespace CyvaNex
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;

    public class DXAtlasImageInfo
    {
        [CyvaNex.Serialization.ExcludeFromSerialization]
        public RectangleF ImageAreaFactor
        {
            // Divides Offset and AreaInParent's size by OriginalArea's size. For example, Offset
            // (10,20), AreaInParent 50x100 and OriginalArea 100x200 give (0.1, 0.1, 0.5, 0.5). A
            // zero original dimension gives infinity or NaN rather than an exception, because the
            // division is done in float.
            get
            {
                return new RectangleF()
                {
                    X = (float)Offset.X / (float)OriginalArea.Width,
                    Y = (float)Offset.Y / (float)OriginalArea.Height,
                    Width = (float)AreaInParent.Width / (float)OriginalArea.Width,
                    Height = (float)AreaInParent.Height / (float)OriginalArea.Height
                };
            }
        }

        public Rectangle ImageArea;
        public Rectangle OriginalArea;
        public Rectangle AreaInParent;
        public Point Offset;
        public float OriginalRatioX;
        public float OriginalRatioY;
    }
}
