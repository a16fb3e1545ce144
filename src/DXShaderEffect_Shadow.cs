/*
 * Shadow effect with height, fixed-bottom, horizontal and scale factors, set either to the
 * defaults or all four at once. Its ID is a weighted sum of the four values with weights 100,
 * 1000, 10000 and 1, truncated to an int.
 */
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXShaderEffect_Shadow : DXShaderEffect
    {
        public float FactorHeight
        {
            get;
            set;
        }

        public float FactorFixedBottom
        {
            get;
            set;
        }

        public float FactorHorizontal
        {
            get;
            set;
        }

        public float ImageScale
        {
            get;
            set;
        }


        public DXShaderEffect_Shadow()
        {
            FactorHeight = 0.5f;
            FactorFixedBottom = 0.2f;
            FactorHorizontal = 0.5f;
            ImageScale = 1f;
        }

        public DXShaderEffect_Shadow(float factorHeight, float factorFixedBottom, float factorHorizontal, float imageScale)
        {
            FactorHeight = factorHeight;
            FactorFixedBottom = factorFixedBottom;
            FactorHorizontal = factorHorizontal;
            ImageScale = imageScale;
        }


        protected override int GetIDMaterialFor(DXObject o)
        {
            // Defaults: 50 + 200 + 5000 + 1 = 5251; ImageScale has weight 1, so a change to it of
            // less than one whole unit may leave the result unchanged.
            return (int)(100 * FactorHeight + FactorFixedBottom*1000 + FactorHorizontal*10000 + ImageScale);
        }

        public override DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return DXTypeOfShaderEffect.Shadow;
            }
        }
    }
}
