/*
 * Converts degrees to radians with one multiply by DXMath.PI_DIV_180_F.
 */
namespace CyvaNex
{
    public static class DXHelper_Angle
    {
        public static float ToRadians(float degrees) { return degrees * DXMath.PI_DIV_180_F; }
    }
}
