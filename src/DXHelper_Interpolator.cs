/*
 * Linear interpolation between two values of one type, computing origen + factor * (destino -
 * origen) for each component, so factor 0 gives origen and 1 gives destino. Every overload except
 * the DXObjectState one returns origen at once when both ends are equal. Composite types reuse the
 * simpler overloads: rectangles interpolate location and size, colors pass each channel through
 * InterpolateByte, and angles choose a direction around the circle before calling the float
 * overload.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
    public static class DXHelper_Interpolator
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte InterpolateByte(byte origen, byte destino, float factor)
        {
            if (origen == destino)
            {
                return origen;
            }

            // Math.Round sends halves to the even integer, so 10 to 15 at factor 0.5 adds
            // round(2.5) = 2 and gives 12. A factor outside 0..1 can leave the byte range, and the
            // checks below clamp it: 200 to 250 at factor 2 gives 300, returned as 255.
            int newValue = origen + (int)Math.Round(factor * (destino - origen));

            if (newValue < 0)
            {
                return 0;
            }
            else if (newValue > 255)
            {
                return 255;
            }
            else
            {
                return (byte)newValue;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Interpolate(int origen, int destino, float factor)
        {
            if (origen == destino)
            {
                return origen;
            }

            // There is no clamping here, so a factor outside 0..1 extrapolates past either end.
            return origen + (int)Math.Round(factor * (destino - origen));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Interpolate(float origen, float destino, float factor)
        {
            if (origen == destino)
            {
                return origen;
            }

            return origen + factor * (destino - origen);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float InterpolateAngle(float origen, float destino, float factor)
        {
            if (origen == destino)
            {
                return origen;
            }
            // C# % keeps the sign of the dividend, so both angles land in (-360, 360) and -90
            // stays -90.
            var angulo0 = origen % 360;
            var angulo1 = destino % 360;
            var diffAngulos = Math.Abs(angulo1 - angulo0);
            // Gaps under 180 degrees blend directly; wider gaps move one end by -360 so the blend
            // takes the short way. From 350 to 10 the last branch blends -10 to 10, giving 0 at
            // factor 0.5; from 10 to 350 at factor 0.75 the result is -5. A gap of exactly 180
            // always blends toward increasing angles.
            if (diffAngulos < 180 || (diffAngulos == 180 && angulo1 > angulo0))
            {
                return Interpolate(angulo0, angulo1, factor) % 360;
            }
            else if (angulo1 >= angulo0)
            {
                return Interpolate(angulo0, -360 + angulo1, factor) % 360;
            }
            else
            {
                return Interpolate(-360 + angulo0, angulo1, factor) % 360;
            }
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static SizeF Interpolate(SizeF origen, SizeF destino, float factor)
        {
            if (origen == destino)
            {
                return origen;
            }

            return new SizeF(origen.Width + factor * (destino.Width - origen.Width), origen.Height + factor * (destino.Height - origen.Height));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF Interpolate(PointF origen, PointF destino, float factor)
        {
            if (origen == destino)
            {
                return origen;
            }

            return new PointF(origen.X + factor * (destino.X - origen.X), origen.Y + factor * (destino.Y - origen.Y));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF Interpolate(RectangleF origen, RectangleF destino, float factor)
        {
            if (origen == destino)
            {
                return origen;
            }

            return new RectangleF(Interpolate(origen.Location, destino.Location, factor),
                                       Interpolate(origen.Size, destino.Size, factor));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Color Interpolate(Color origen, Color destino, float factor)
        {
            if (origen == destino) return origen;
            // Colors alone clamp the factor, so a color never goes past either end.
            factor = Math.Max(0, Math.Min(factor, 1));

            byte r = InterpolateByte(origen.R, destino.R, factor);
            byte g = InterpolateByte(origen.G, destino.G, factor);
            byte b = InterpolateByte(origen.B, destino.B, factor);
            return Color.FromArgb((int)InterpolateByte(origen.A, destino.A, factor), (int)r, (int)g, (int)b);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DXObjectState Interpolate(DXObjectState origen, DXObjectState destino, float factor)
        {
            return DXObjectState.Interpolate(origen, destino, factor);
        }
    }
}
