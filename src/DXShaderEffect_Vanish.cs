/*
 * Vanish effect whose direction, width factor and start and end opacities default to (0, -1), 0.5,
 * 1 and 1; its ID is a weighted sum truncated toward zero.
 */
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXShaderEffect_Vanish : DXShaderEffect
    {
        public PointF Direction
        {
            get;
            set;
        }


        public float FactorWidth { get; set; }

        public float StartOpacity
        {
            get;
            set;
        }

        public float EndOpacity
        {
            get;
            set;
        }

        public DXShaderEffect_Vanish()
        {
            FactorWidth = 0.5f;
            Direction = new PointF(0, -1);
            StartOpacity = 1;
            EndOpacity = 1;
        }

        protected override int GetIDMaterialFor(DXObject o)
        {
            // Defaults: 50 + 0 - 10000 + 1 + 10 = -9939, so a negative Y component can make the ID
            // negative.
            return (int)(100 * FactorWidth + Direction.X * 1000 + Direction.Y * 1E4f + StartOpacity + EndOpacity*10);
        }

        public override DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return DXTypeOfShaderEffect.Vanish;
            }
        }

    }
}
