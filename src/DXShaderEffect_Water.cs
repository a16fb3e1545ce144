/*
 * Water effect with speed, frequency, amplitude, vertical-area factor, scaling and a time offset.
 * Normally its ID comes from these settings, with speed weighted by one million; when
 * RandomOffsetTime is set, the ID comes from the target object's hash code instead, so effects on
 * different objects usually get different IDs.
 */
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXShaderEffect_Water : DXShaderEffect
    {

        public float Speed
        {
            get;
            set;
        }

        public float Frequency
        {
            get;
            set;
        }

        public float Amplitud
        {
            get;
            set;
        }

        public float FactorVerticalArea
        {
            get;
            set;
        }

        public SizeF Scaling
        {
            get;
            set;
        }

        public int OffsetTime
        {
            get;
            set;
        }

        /// <summary>
        /// Stays false unless set, since neither constructor assigns it.
        /// </summary>
        public bool RandomOffsetTime
        {
            get;
            set;
        }

        public DXShaderEffect_Water()
        {
            Speed = 1;
            Frequency = 1;
            Amplitud = 1;
            FactorVerticalArea = 1;
            Scaling = new SizeF(1f, 1f);
            OffsetTime = 0;
        }

        public DXShaderEffect_Water(float speed = 1, float frequency=1, float amplitud = 1, float factorVerticalArea=1)
        {
            Speed = speed;
            Frequency = frequency;
            Amplitud = amplitud;
            FactorVerticalArea = factorVerticalArea;
            Scaling = new SizeF(1f, 1f);
            OffsetTime = 0;
        }

        protected override int GetIDMaterialFor(DXObject o)
        {   
            if (RandomOffsetTime)
            {
                // The settings are ignored on this path, so changing them does not change the ID
                // while the flag is on.
                return o.GetHashCode();
            }

            // Defaults: 1000000 + 200 + 1 + 1 + 1 + 1 = 1000204, plus an OffsetTime of 0;
            // OffsetTime is added after the cast, so it shifts the ID by exactly its value.
            return (int)(Speed * 1E+6f + Frequency * 200 + Scaling.Width + Scaling.Height + Amplitud + FactorVerticalArea) + OffsetTime;
        }

        public override DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return DXTypeOfShaderEffect.Water;
            }
        }
    }
}
