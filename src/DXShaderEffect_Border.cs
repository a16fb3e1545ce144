/*
 * Border effect with unit, type, width and colour; every constructor path goes through the
 * four-argument constructor, and NewFrame is shorthand for a frame measured in pixels. Its ID also
 * depends on the target object's width and height, so the same settings give different IDs on
 * objects of different sizes.
 */
using System;
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DXShaderEffect_Border : DXShaderEffect
    {
        /// <summary>
        /// Byte-backed values Inside 0, Outside 1 and Frame 2 are added straight into the ID.
        /// </summary>
        public enum TBorderType : byte
        {
            Inside = 0,
            Outside = 1,
            Frame = 2
        }

        /// <summary>
        /// InObjectPercentaje (1) adds 100000 to the ID, while InPixels (0) adds nothing.
        /// </summary>
        public enum TBorderUnit : byte
        {
            InPixels = 0,
            InObjectPercentaje = 1
        }

        private TBorderUnit _Unit = TBorderUnit.InPixels;
        private TBorderType _Type = TBorderType.Outside;
        private int _Width = 1;
        private Color _Color = Color.Black;


        public static DXShaderEffect_Border NewFrame(Color color, int width=1)
        {
            return new DXShaderEffect_Border(color, width, TBorderUnit.InPixels, TBorderType.Frame);
        }


        public TBorderUnit Unit
        {
            get
            {
                return _Unit;
            }

            set
            {
                // Each setter returns early when the value is unchanged, which ends with the same
                // state as assigning it.
                if (_Unit == value)
                {
                    return;
                }

                _Unit = value;
            }
        }

        public TBorderType Type
        {
            get
            {
                return _Type;
            }

            set
            {
                if (_Type == value)
                {
                    return;
                }

                _Type = value;
            }
        }

        public int Width
        {
            get
            {
                return _Width;
            }

            set
            {
                if (_Width == value)
                {
                    return;
                }

                _Width = value;
            }
        }

        public Color Color
        {
            get
            {
                return _Color;
            }

            set
            {
                if (_Color == value)
                {
                    return;
                }

                _Color = value;
            }
        }


        public DXShaderEffect_Border()
            : this(Color.Black, 1, TBorderUnit.InPixels, TBorderType.Outside)
        {

        }

        /// <summary>
        /// Width is stored as given; nothing here rejects zero or negative values.
        /// </summary>
        public DXShaderEffect_Border(Color color, int width=1, TBorderUnit unit=TBorderUnit.InPixels, TBorderType type=TBorderType.Outside )
        {
            _Unit = unit;
            _Type = type;
            _Width = width;
            _Color = color;
        }

        protected override int GetIDMaterialFor(DXObject o)
        {
            // Example: black (ToArgb -16777216), width 1, Outside and InPixels on an object whose
            // Width + Height is 5 give -16777216 + 1 + 5000 + 1 + 0 = -16772214.
            return Color.ToArgb() + Width + (int)(1000 * (o.Width + o.Height)) + (byte)Type + (Int32)1E5 * (byte)Unit;
        }

        public override DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return DXTypeOfShaderEffect.Border;
            }

        }
    }
}
