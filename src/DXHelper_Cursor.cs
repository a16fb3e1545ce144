/*
 * Produces cursor objects through the platform cursor manager and tracks whether the pointer is
 * hidden. CursorFromBitmap picks between an engine-drawn DXObjectCursor and a native cursor
 * according to the game's UseObjectCursors flag, which is why cursors travel as object. The
 * invisible cursor is built lazily on first read and then reused, and Hide and Show share a static
 * flag that IsVisible reports.
 */
using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Con esta clase se pone el mouse nuestro nosotros mandamos.
    /// </summary>
    public static class DXHelper_Cursor
    {
        /// <summary>
        /// Null until InvisibleCursor is first read; afterwards it holds the single shared
        /// instance.
        /// </summary>
        private static object _InvisibleCursor;//Cursor transparente

        private static bool Hidden = false;

        public static object LoadCursor(string archivo)
        {
            return DXPlatform.Current.GetCursorManager().LoadNativeCursorFromFile(archivo);
        }

        /// <summary>
        /// Both branches pass the hot spot as a Point, and when gray is set they convert the image
        /// before the cursor is built.
        /// </summary>
        public static object CursorFromBitmap(Bitmap bmp, Size size, bool gray, int xHotSpot, int yHotSpot)
        {
            if (DXGame.Current.UseObjectCursors)
            {
                if (gray)
                {
                    bmp = DXHelper_Image.FromImage(bmp, bmp.Size, true);
                }

                return new DXObjectCursor("CURSOR", bmp, size, new Point(xHotSpot, yHotSpot));
            }
            else
            {
                if (gray)
                {
                    DXHelper_Image.GrayScaleBitmap(bmp);
                }

                return DXPlatform.Current.GetCursorManager().CreateNativeCursorFromBitmap(bmp, size, new Point(xHotSpot, yHotSpot));
            }
        }

        public static object InvisibleCursor
        {
            get
            {
                if (_InvisibleCursor == null)//Crear el cursor si es necesario
                {
                    CreateInvisibleCursor();
                }

                return _InvisibleCursor;
            }
        }

        /// <summary>
        /// Cracion del cursor invisible
        /// </summary>
        private static void CreateInvisibleCursor()
        {
            _InvisibleCursor = DXPlatform.Current.GetCursorManager().CreateNativeInvisibleCursor();
        }

        ///<summary>
        /// Devuelve el array de bytes equivalente a un string en hexadecimal.
        ///</summary>
        private static byte[] HexStringToByteArray(string aHex)
        {
            if (string.IsNullOrEmpty(aHex))
            {
                return new byte[] { };
            }

            var hexLength = aHex.Length;
            // Length minus length rounded down to even is 1 for odd lengths, e.g. 7 - 6 = 1, so
            // only whole pairs of digits reach the loop.
            if ((hexLength - (hexLength / 2 * 2)) != 0)
            {
                throw new System.Exception("Hex string cannot have an odd number of digits.");
            }

            var aHexChars = aHex.ToCharArray();
            var array = new byte[hexLength >> 1];
            for (var i = 0; i <= (array.Length - 1); i++)
            {
                var posicion = i << 1;
                var nibble1 = System.Convert.ToInt32(aHexChars[posicion]);
                var nibble2 = System.Convert.ToInt32(aHexChars[posicion + 1]);

                // Maps a character code to its digit value: '7' (55) minus 48 gives 7, 'B' (66)
                // minus 55 gives 11, 'b' (98) minus 87 gives 11.
                nibble1 -= (nibble1 < 58 ? 48 : (nibble1 < 97 ? 55 : 87));
                nibble2 -= (nibble2 < 58 ? 48 : (nibble2 < 97 ? 55 : 87));

                nibble1 <<= 4;
                array[i] = System.Convert.ToByte(nibble1 + nibble2);
            }

            return array;
        }

        public static void Hide()
        {
            // Repeated calls return early, so the manager is told only once; Show always writes
            // and clears the flag.
            if (Hidden) return;

            DXPlatform.Current.GetCursorManager().Visible = false;
            Hidden = true;
        }
        public static void Show()
        {
            DXPlatform.Current.GetCursorManager().Visible = true;
            Hidden = false;
        }

        public static bool IsVisible
        {
            get
            {
                return !Hidden;
            }
        }
    }
}
