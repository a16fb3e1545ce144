/*
 * Adjusts a colour's lightness, saturation or hue by going through HSL. Each Set or Modify helper
 * converts the Color with RGB_to_HSL, then replaces or scales one component, then converts back
 * with HSL_to_RGB. The nested HSL class keeps its three components in the 0–1 range and clamps on
 * every write, so a scaled result past 1 or below 0 saturates instead of wrapping. Alpha is
 * carried through the round trip unchanged.
 */
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Color
    {
        /// <summary>
        /// Replaces lightness with brightness, clamped to 0–1 by the HSL setter. A value of 0
        /// yields black because HSL_to_RGB short-circuits on L == 0, and 1 yields white, since
        /// temp1 and temp2 both become 1.
        /// </summary>
        public static Color SetBrightness(Color c, float brightness)
        {
            HSL hsl = RGB_to_HSL(c);
            hsl.L = brightness;
            return HSL_to_RGB(hsl);
        }

        /// <summary>
        /// Scales lightness. For example, L 0.4 times 1.5 gives 0.6, while times 3 gives 1.2, which
        /// the setter clamps to 1 (white).
        /// </summary>
        public static Color ModifyBrightness(Color c, float brightness)
        {
            HSL hsl = RGB_to_HSL(c);
            hsl.L = hsl.L * brightness;
            return HSL_to_RGB(hsl);
        }

        public static Color SetSaturation(Color c, float Saturation)
        {
            HSL hsl = RGB_to_HSL(c);
            hsl.S = Saturation;
            return HSL_to_RGB(hsl);
        }

        /// <summary>
        /// Scaling by 0 drops saturation to 0, which HSL_to_RGB turns into a grey with every
        /// channel equal to the lightness.
        /// </summary>
        public static Color ModifySaturation(Color c, float Saturation)
        {
            HSL hsl = RGB_to_HSL(c);
            hsl.S = hsl.S * Saturation;
            return HSL_to_RGB(hsl);
        }

        /// <summary>
        /// Hue here is a 0–1 fraction of the colour wheel, not degrees, so 0.5 is the 180° hue.
        /// </summary>
        public static Color SetHue(Color c, float Hue)
        {
            HSL hsl = RGB_to_HSL(c);
            hsl.H = Hue;
            return HSL_to_RGB(hsl);
        }

        /// <summary>
        /// The product is clamped at 1 rather than wrapped around the wheel, and a hue of 0 (red)
        /// stays 0 for any factor.
        /// </summary>
        public static Color ModifyHue(Color c, float Hue)
        {
            HSL hsl = RGB_to_HSL(c);
            hsl.H = hsl.H * Hue;
            return HSL_to_RGB(hsl);
        }

        /// <summary>
        /// Mutable HSL triple whose components are clamped to [0, 1] on assignment. Alpha is not
        /// clamped and holds the 0–255 value copied from Color.A.
        /// </summary>
        public class HSL
        {
            float _h;
            float _s;
            float _l;
            int _alpha;

            public HSL()
            {
                _h = 0.0f;
                _s = 0.0f;
                _l = 0.0f;
            }

            public int Alpha
            {
                get
                {
                    return _alpha;
                }
                set
                {
                    _alpha = value;
                }
            }

            public float H
            {
                get
                {
                    return _h;
                }
                set
                {
                    _h = value;
                    // Out-of-range values are pinned to the nearest bound, so 1.3 becomes 1 and
                    // -0.2 becomes 0.
                    _h = (_h > 1f) ? 1f : ((_h < 0f) ? 0f : _h);
                }
            }

            public float S
            {
                get
                {
                    return _s;
                }
                set
                {
                    _s = value;
                    _s = (_s > 1f) ? 1f : ((_s < 0f) ? 0f : _s);
                }
            }

            public float L
            {
                get
                {
                    return _l;
                }
                set
                {
                    _l = value;
                    _l = (_l > 1f) ? 1f : ((_l < 0f) ? 0f : _l);
                }
            }
        }

        /// <summary>
        /// Two-temporary HSL to RGB conversion. Example with H 0, S 1, L 0.5: temp2 = 0.5 * 2 = 1
        /// and temp1 = 0. The red offset 1/3 lands in the temp2 band, green at 0 gives temp1, and
        /// blue, wrapped to about 2/3, evaluates to about 0. The result is (255, 0, 0).
        /// </summary>
        public static Color HSL_to_RGB(HSL hsl)
        {
            float r = 0;
            float g = 0;
            float b = 0;

            if (hsl.L == 0)
            {
                r = g = b = 0;
            }
            else
            {
                if (hsl.S == 0)
                {
                    r = g = b = hsl.L;
                }
                else
                {
                    float temp2 = ((hsl.L <= 0.5) ? hsl.L * (1.0f + hsl.S) : hsl.L + hsl.S - (hsl.L * hsl.S));
                    float temp1 = 2.0f * hsl.L - temp2;

                    // Offsets of +1/3, 0 and -1/3 of a turn select the red, green and blue
                    // channels, and the wrap below brings each back into 0–1.
                    float[] t3 = new float[] { hsl.H + (1.0f / 3.0f), hsl.H, hsl.H - (1.0f / 3.0f) };
                    float[] clr = new float[] { 0, 0, 0 };
                    for (int i = 0; i < 3; i++)
                    {
                        if (t3[i] < 0)
                            t3[i] += 1.0f;
                        if (t3[i] > 1)
                            t3[i] -= 1.0f;

                        // Piecewise ramp over the wheel: it rises from temp1 to temp2 in the first
                        // sixth, stays flat at temp2 up to one half, falls back to temp1 by two
                        // thirds, then stays flat at temp1.
                        if (6.0 * t3[i] < 1.0)
                            clr[i] = temp1 + (temp2 - temp1) * t3[i] * 6.0f;
                        else if (2.0 * t3[i] < 1.0)
                            clr[i] = temp2;
                        else if (3.0 * t3[i] < 2.0)
                            clr[i] = (temp1 + (temp2 - temp1) * ((2.0f / 3.0f) - t3[i]) * 6.0f);
                        else
                            clr[i] = temp1;
                    }
                    r = clr[0];
                    g = clr[1];
                    b = clr[2];
                }
            }
            // Channels are scaled to 0–255 and truncated, so 0.999 becomes 254, not 255.
            return System.Drawing.Color.FromArgb(hsl.Alpha, (int)(255 * r), (int)(255 * g), (int)(255 * b));
        }

        public static HSL RGB_to_HSL(Color c)
        {
            var hsl = new HSL();

            // Color.GetHue returns degrees 0–360, which are divided here into the 0–1 fraction.
            // GetBrightness and GetSaturation already return HSL lightness and saturation in 0–1.
            hsl.H = c.GetHue() / 360;
            hsl.L = c.GetBrightness();
            hsl.S = c.GetSaturation();
            hsl.Alpha = c.A;

            return hsl;
        }
    }
}
