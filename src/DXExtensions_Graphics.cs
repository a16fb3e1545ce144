using System.Drawing;
using System.Drawing.Drawing2D;

namespace CyvaNex
{
    /// <summary>
    /// Rounded rectangles on the path of DXHelper_GraphicsPath.CreateRoundedRectangle.
    /// RectangleEdgeFilter has the bit values of DXHelper_GraphicsPath.RectangleCorners. A radius
    /// of 0 draws a plain rectangle, as GDI+ cannot add an arc of size 0.
    /// </summary>
    public static class DXExtensions_Graphics
    {
        public static void FillRoundedRectangle(this Graphics g, Brush brush, RectangleF rect, int radius, RectangleEdgeFilter corners)
        {
            if (radius <= 0) { g.FillRectangle(brush, rect); return; }
            using (GraphicsPath path = DXHelper_GraphicsPath.CreateRoundedRectangle(Rectangle.Round(rect), radius, (DXHelper_GraphicsPath.RectangleCorners)(int)corners))
                g.FillPath(brush, path);
        }

        public static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle rect, int radius, RectangleEdgeFilter corners)
        {
            if (radius <= 0) { g.DrawRectangle(pen, rect); return; }
            using (GraphicsPath path = DXHelper_GraphicsPath.CreateRoundedRectangle(rect, radius, (DXHelper_GraphicsPath.RectangleCorners)(int)corners))
                g.DrawPath(pen, path);
        }
    }
}
