/*
 * Replace-colour effect holding a source colour, a target colour and a factor, which default to
 * red, blue and 0.1; its ID adds both ARGB values to the factor times 1000.
 */
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXShaderEffect_ReplaceColor : DXShaderEffect
    {
        public Color SourceColor
        {
            get;
            set;
        }

        public Color TargetColor
        {
            get;
            set;
        }


        public float Factor
        {
            get;
            set;
        }

        public DXShaderEffect_ReplaceColor()
        {
            Factor = 0.1f;
            SourceColor = Color.Red;
            TargetColor = Color.Blue;
        }

        public DXShaderEffect_ReplaceColor(Color sourceColor, Color targetColor, float factor=0.1f)
        {
            SourceColor = sourceColor;
            TargetColor = targetColor;
            Factor = factor;
        }

        protected override int GetIDMaterialFor(DXObject o)
        {
            // Defaults: red -65536 plus blue -16776961 plus 100 gives -16842397; because the two
            // colours are simply added, swapping source and target yields the same ID.
            return SourceColor.ToArgb() + TargetColor.ToArgb() + (int)(Factor * 1000);
        }

        public override DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return DXTypeOfShaderEffect.ReplaceColor;
            }
        }
    }
}
