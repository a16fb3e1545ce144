/*
 * Gives each thread its own random source and builds point lists from a rectangle: points
 * scattered uniformly across it, or points spaced evenly around the ellipse inscribed in it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Random
    {
        /// <summary>
        /// A [ThreadStatic] initializer runs only on the thread that first initialises the class,
        /// so other threads start with null and the getter makes a new DXRandom for each of them.
        /// </summary>
        [ThreadStatic]
        private static DXRandom _Random = DXScene.GlobalRandom;
        public static DXRandom Random
        {
            get
            {
                if (_Random == null) _Random = new DXRandom();
                return DXHelper_Random._Random;
            }
        }

        public static List<PointF> RandomLocationsInArea(RectangleF area, int nPosiciones)
        {
            List<PointF> locations = new List<PointF>(nPosiciones);

            for (int i = 0; i < nPosiciones; i++)
            {
                // Width - 1 keeps x in [X, X + Width - 1), and y likewise.
                var x = area.X + (area.Width - 1) * (float)Random.NextDouble();
                var y = area.Y + (area.Height - 1) * (float)Random.NextDouble();
                locations.Add(new PointF(x, y));
            }
            return locations;
        }

        public static List<PointF> RandomLocationsInCircle(RectangleF area, int nPosiciones)
        {
            List<PointF> locations = new List<PointF>(nPosiciones);

            for (int i = 0; i < nPosiciones; i++)
            {
                // No randomness here: the angle is 2πi/n, so n = 4 gives 0, π/2, π and 3π/2, which
                // are the right, bottom, left and top edge midpoints when y grows downward.
                var angle1 = (float)System.Math.PI * i * 360f / (nPosiciones * 180f);
                var x = area.X + area.Width / 2 + area.Width * (float)System.Math.Cos(angle1) / 2;       //x position within the elipse
                var y = area.Y + area.Height / 2 + area.Height * (float)System.Math.Sin(angle1) / 2;      //y position within the elips
                locations.Add(new PointF(x, y));
            }
            return locations;
        }

    }
}
