/*
 * Declares two enums: RectangleEdgeFilter selects corners of a rectangle, and TEffect lists render
 * effects as bit flags, so several effects can be held in one value.
 */
using System;
using System.Runtime.CompilerServices;


namespace CyvaNex
{
    /// <summary>
    /// Indice para poder determinar el rectángulo en el que se evaluará el evento
    /// </summary>
    public enum RectangleEdgeFilter
    {

        /// <summary>
        /// Corner values are distinct powers of two, so corners can be combined with | and tested
        /// with &amp;.
        /// </summary>
        None        = 0,
        TopLeft     = 1,
        TopRight    = 2,
        BottomLeft  = 4,
        BottomRight = 8,
        /// <summary>
        /// All is 1 + 2 + 4 + 8 = 15, so every corner bit is set.
        /// </summary>
        All         = 1 + 2 + 4 + 8
    }

    /// <summary>
    /// All posible effects for clasic render path
    /// </summary>
    [Flags]
    public enum TEffect
    {
        None = 0,
        /// <summary>
        /// Each binary literal sets exactly one bit, so Effect_GaussianBlurr | Effect_Mask gives
        /// 0b101 = 5, and HasFlag or &amp; tests each effect on its own.
        /// </summary>
        Effect_GaussianBlurr = 0 + 0B00000000000000000000000000000001,
        Effect_MotionBlurr = 0 + 0B00000000000000000000000000000010,
        Effect_Mask = 0 + 0B00000000000000000000000000000100,
        Effect_SoftBorders = 0 + 0B00000000000000000000000000001000,
        Effect_Border = 0 + 0B00000000000000000000000000010000,
        Effect_ColorKey = 0 + 0B00000000000000000000000000100000,
        Effect_Water = 0 + 0B00000000000000000000000001000000,
        Effect_ReplaceColor = 0 + 0B00000000000000000000000010000000,
        Effect_Bloom = 0 + 0B00000000000000000000000100000000,
        Effect_Vanish = 0 + 0B00000000000000000000001000000000,
        Effect_Shadow = 0 + 0B00000000000000000000010000000000,
        Effect_BlurOnePass = 0 + 0B00000000000000000000100000000000,
        Effect_BloomFullScreen = 0 + 0B00000000000000000001000000000000,
    }

}
