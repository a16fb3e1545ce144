/*
 * Produces point sequences for movement paths: straight lines toward a target point, at an angle,
 * or along one screen axis, and parabola-like curves from an origin. Each public generator returns
 * nPoints points, where step i uses the fraction (i + 1) / nPoints. The origin itself is therefore
 * not included, and the last point lands exactly on the end of the path. The angle-based overloads
 * resolve an end point with DXHelper_Point.From and reuse the point-to-point version.
 */
using System;
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Trajectory
    {
        public enum LinealTrajectory
        {
            Lineal_Up,
            Lineal_Down,
            Lineal_Left,
            Lineal_Right
        }

        public enum ParabolicTrajectory
        {
            Parabolic_LeftDown,
            Parabolic_RightDown,
            Parabolic_LeftUp,
            Parabolic_RightUp
        }

        /// <summary>
        /// Samples the cubic y = factorX·i + factorX2·i² + factorX3·i³ at integer x = 0..nPoints-1,
        /// with each term computed in int before being added to Y. For example, factorX2 1 alone
        /// gives (0,0), (1,1), (2,4).
        /// </summary>
        static PointF[] FromEquation(int nPoints, int factorX, int factorX2, int factorX3)
        {
            PointF[] Trajectory = new PointF[nPoints];
            PointF tmpPoint = new Point();
            for (int i = 0; i < nPoints; i++)
            {
                tmpPoint.X = i;
                tmpPoint.Y = 0;
                if (factorX != 0) { tmpPoint.Y += (i * factorX); }
                if (factorX2 != 0) { tmpPoint.Y += (i*i * factorX2); }
                if (factorX3 != 0) { tmpPoint.Y += (i * i * i * factorX3); }
                Trajectory[i] = tmpPoint;
            }
            return Trajectory;
        }



        public static PointF[] Lineal(int nPoints, PointF origin, PointF destiny)
        {
            return Lineal(nPoints, origin, destiny, 0);
        }


        /// <summary>
        /// Aceleration reshapes the step fraction K: positive values ease in with K^(1+a), and
        /// negative values ease out with 1-(1-K)^(1-a). With 4 points and a = 1, K goes from .25,
        /// .5, .75, 1 to .0625, .25, .5625, 1; with a = -1 it becomes .4375, .75, .9375, 1. Either
        /// way the last point is destiny.
        /// </summary>
        public static PointF[] Lineal(int nPoints, PointF origin, PointF destiny, float aceleration)
        {
            PointF[] Trajectory = new PointF[nPoints];
            PointF tmpPoint = new Point();
            SizeF Inclination = new SizeF(destiny.X - origin.X, destiny.Y - origin.Y);
            for (int i = 0; i < nPoints; i++)
            {
                // Casting to float before dividing keeps the fraction from being truncated to 0 by
                // integer division.
                float K = ((float)(i + 1) / (float)(nPoints));
                if (aceleration>0)
                {
                    K = (float)Math.Pow((double)K, (double)(1 + aceleration));
                }
                else if (aceleration<0)
                {
                    K = (1- (float)Math.Pow((double)(1-K), (double)(1 - aceleration)));
                }

                // PointF is a struct, so each array slot gets its own copy even though tmpPoint is
                // reused across iterations.
                tmpPoint.X = origin.X + K * Inclination.Width;
                tmpPoint.Y = origin.Y + K* Inclination.Height;
                Trajectory[i] = tmpPoint;
            }
            return Trajectory;
        }

        public static PointF[] Lineal(int nPoints, PointF origin, float angle, float distance)
        {
            return Lineal(nPoints, origin, angle, distance, 0);
        }

        public static PointF[] Lineal(int nPoints, PointF origin, float angle, float distance, float aceleration)
        {
            // Resolves the end point from angle and distance with DXHelper_Point.From, then
            // follows the point-to-point path with the same easing.
            return Lineal(nPoints, origin, DXHelper_Point.From(origin, angle, distance), aceleration);
        }


        /// <summary>
        /// Moves along one axis by distance in evenly spaced steps. For example, Lineal_Right with
        /// distance 100 and 4 points gives X offsets 25, 50, 75, 100.
        /// </summary>
        public static PointF[] Lineal(LinealTrajectory type, PointF origin, float distance, int nPoints)
        {
            PointF[] Trajectory = new PointF[nPoints];
            PointF tmpPoint = new Point();
            for (int i = 0; i < nPoints; i++)
            {
                float K = ((float)(i + 1) / (float)(nPoints));
                
                // Screen coordinates: Up reduces Y and Left reduces X.
                if (type == LinealTrajectory.Lineal_Up)
                {
                    tmpPoint.X = origin.X;
                    tmpPoint.Y = origin.Y - K * distance ;
                }
                
                if (type == LinealTrajectory.Lineal_Down)
                {
                    tmpPoint.X = origin.X;
                    tmpPoint.Y = origin.Y + K * distance ;
                }
                
                if (type == LinealTrajectory.Lineal_Left)
                {
                    tmpPoint.X = origin.X - K * distance;
                    tmpPoint.Y = origin.Y;
                }

                if (type == LinealTrajectory.Lineal_Right)
                {
                    tmpPoint.X = origin.X + K * distance ;
                    tmpPoint.Y = origin.Y;
                }
                Trajectory[i] = tmpPoint;
            }
            return Trajectory;
        }


        /// <summary>
        /// X advances linearly to origin.X + distance, while Y mixes a linear term (K·factorX) and
        /// a squared term (K2·factorX2). Example: 2 points, distance 10, factorX 0 and factorX2 1
        /// give offsets (5, 2.5) and (10, 10).
        /// </summary>
        public static PointF[] Parabolic(int nPoints, PointF origin, float distance, float factorX, float factorX2)
        {
            PointF[] Trajectory = new PointF[nPoints];
            PointF tmpPoint = new Point();
            for (int i = 0; i < nPoints; i++)
            {
                float K = ((float)(i + 1) / (float)(nPoints))* distance;
                // K2 is the squared step fraction, also reaching distance at the last point.
                float K2 = ((float)((i + 1) * (i + 1)) / (float)(nPoints * nPoints)) * distance;
                tmpPoint.X = origin.X+ K;
                tmpPoint.Y = origin.Y + K * factorX + K2 * factorX2;
                Trajectory[i] = tmpPoint;
            }
            return Trajectory;
        }
    }
}
