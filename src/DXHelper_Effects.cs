/*
 * Splits a DXObject into a grid of square child objects, each of which shows the matching part of
 * the parent's image.
 */
using System;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
    public static class DXHelper_Effects
    {       

        public static void ExplodeObject(DXObject oOriginal, int nPieces=10, int time=1000)
        {
            float sizeEach = Math.Min(oOriginal.Width, oOriginal.Height) / (float)nPieces;
            RectangleF rimg = new RectangleF(0, 0, oOriginal.ImageWidth, oOriginal.ImageHeight);

            // Both bounds are inclusive. With Width 200, Height 100 and 10 pieces, the side is 10
            // and the grid is 21 by 11 = 231 tiles.
            for (float x = 0; x <= oOriginal.Width; x+= sizeEach)
                for (float y = 0; y <= oOriginal.Height; y += sizeEach)
                {
                    DXObject o = new DXObject();
                    o.Image = oOriginal.Image;
                    o.Area = new RectangleF(x, y, sizeEach,sizeEach);
                    o.ImageArea = DXHelper_Rectangle.ChangeCoordinates(o.Area, oOriginal.InnerArea, rimg);
                    oOriginal.AddObject(o);
                }
        }
    }
}
