/*
 * Bloom effect settings with defaults set in the constructor; its ID is a weighted sum of
 * intensity, width, luminance threshold, saturation and direction, truncated to an int.
 */
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXShaderEffect_Bloom : DXShaderEffect
    {

        internal enum TBloomStage
        {
            None=0,
            BlurHorizontal,
            BlurVertical,
            Bloom
        }

        public enum UnitType
        {
            ObjectFactor,
            ScreenFactor
        }

        /// <summary>
        /// Internal stage marker that starts at None; being internal, it can only be changed by
        /// code in the same assembly.
        /// </summary>
        internal TBloomStage Stage = TBloomStage.None;

        public float BloomIntensity
        {
            get;
            set;
        }

        public float Width
        {
            get;
            set;
        }

        public float MinLuminance
        {
            get;
            set;
        }

        public float OriginalColorIntensity
        {
            get;
            set;
        }


        public float FactorSaturation
        {
            get;
            set;
        }

        public PointF Direction
        {
            get;
            set;
        }

        public UnitType WidthUnit
        {
            get;
            set;
        }

        public DXShaderEffect_Bloom()
        {
            BloomIntensity = 0.5f;
            Width = 0.05f;
            MinLuminance = 0.5f;
            OriginalColorIntensity = 1f;
            FactorSaturation = 1f;

            WidthUnit = UnitType.ObjectFactor;

            Direction = new PointF(1, 0);
        }

  

        protected override int GetIDMaterialFor(DXObject o)
        {
            // Each term is scaled by its own power of ten; with the defaults, 50 + 50 + 5000 + 1 +
            // 1 + 0 = 5102. The float sum is truncated toward zero, and neither WidthUnit nor
            // Stage enters it.
            return (int)(100 * BloomIntensity + Width*1000 + MinLuminance * 10000 + FactorSaturation + Direction.X + 100*Direction.Y);
        }

        public override DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return DXTypeOfShaderEffect.Bloom;
            }
        }
    }
}
