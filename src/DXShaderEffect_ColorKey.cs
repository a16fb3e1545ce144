/*
 * Colour-key effect holding a key colour and two blend factors; the parameterless constructor uses
 * the same defaults as the other one's optional arguments. Its ID is the colour's ARGB value plus
 * both factors scaled by 1000.
 */
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXShaderEffect_ColorKey : DXShaderEffect
    {
        public Color Color
        {
            get;
            set;
        }

        public float FactorColor
        {
            get;
            set;
        }

        public float FactorSmoothBlend
        {
            get;
            set;
        }


        public DXShaderEffect_ColorKey ()
        {
            Color = Color.Black;
            FactorColor = 0.5f;
            FactorSmoothBlend = 1.0f;
        }

        public DXShaderEffect_ColorKey(Color color, float factorColor=0.5f, float factorSmoothBlend=1.0f)
        {
            Color = color;
            FactorColor = factorColor;
            FactorSmoothBlend = factorSmoothBlend;
        }

        protected override int GetIDMaterialFor(DXObject o)
        {
            // Defaults: black is -16777216 and 1000 * (0.5 + 1.0) = 1500, giving -16775716; the
            // factors are summed before scaling, so swapping their values gives the same ID.
            return Color.ToArgb() + (int)(1000 * (FactorColor + FactorSmoothBlend));
        }

        public override DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return DXTypeOfShaderEffect.ColorKey;
            }
        }
    }
}
