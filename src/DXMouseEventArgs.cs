/*
 * Carries a mouse event's button, click count, wheel delta and position; X and Y read and write
 * the same stored Point that Location exposes.
 */
using System.Drawing;

namespace CyvaNex
{
    public class DXMouseEventArgs
    {
        private Point _Location;

        /// <summary>
        /// Button values are fixed at 0 to 5 with None = 3 rather than 0, so a TButton that is
        /// never set reads as Left.
        /// </summary>
        public enum TButton
        {
            Left = 0,
            Right = 1,
            Middle = 2,
            None = 3,
            XButton1 = 4,
            XButton2 = 5
        }


        public TButton Button
        {
            get;
            set;
        }

        public int Clicks
        {
            get;
            set;
        }

        public int Delta
        {
            get;
            set;
        }

        public Point Location
        {
            get
            {
                return _Location;
            }
            set
            {
                _Location = value;
            }
        }

        public int X
        {
            get
            {
                return _Location.X;
            }
            set
            {
                // Point is a struct, so X and Y write the field directly; assigning Location.X
                // would not compile because the getter returns a copy.
                _Location.X = value;
            }
        }

        public int Y
        {
            get
            {
                return _Location.Y;
            }
            set
            {
                _Location.Y = value;
            }
        }
    }
}
