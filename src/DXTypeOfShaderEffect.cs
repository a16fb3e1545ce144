/*
 * Shader effects numbered 0 to 7. They are sequential values, not bit flags, so one value selects
 * one shader.
 */
namespace CyvaNex
{
    /// <summary>
    /// All posible shaders
    /// </summary>
    public enum DXTypeOfShaderEffect
    {
        None = 0,
        Border = 1,
        ColorKey = 2,
        Water = 3,
        ReplaceColor = 4,
        Bloom = 5,
        Vanish = 6,
        Shadow = 7
    }
}
