/*
 * Converts one- and two-dimensional byte, bool, int, uint and enum arrays to and from byte arrays,
 * Base64 text and int arrays. Two-dimensional arrays are flattened with the first index outer, so
 * element [x, y] sits at x * height + y, and every flatten and rebuild pair here uses that same
 * order. The text form of a two-dimensional array is "width|height|base64". Each two-dimensional
 * parser splits on Separator, reads the two sizes, decodes the payload and passes it to the
 * matching Size-based rebuild. Ints and uints take four bytes each in the platform byte order that
 * BitConverter uses, and enum arrays travel as int arrays, either through generic methods or
 * through reflection on a runtime Type.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace CyvaNex {
    public static class DXHelper_Serializer {
        //====================================
        public const char Separator = '|';
        //====================================
        //case:  byte[,]
        //========================
        public static byte[] ConvertToByteArray(byte[,] v) {
            // Size only carries the two lengths. When either length is zero, n is zero and the
            // loop never runs, so the division by size.Height never meets a zero.
            var size = new Size(v.GetLength(0), v.GetLength(1));
            var n = size.Width * size.Height;
            var result = new byte[n];
            for (var i = 0; i < n; i++) {
                // Index i maps to [i / height, i % height]; for a 2x3 array, i = 4 gives [1, 1],
                // so the second index varies fastest.
                result[i] = v[i / size.Height, i % size.Height];
            }
            return result;
        }
        /// <summary>
        /// Inverse of ConvertToByteArray(byte[,]); m must hold at least width * height bytes or the
        /// loop throws IndexOutOfRangeException, and any extra bytes are ignored.
        /// </summary>
        public static byte[,] ConvertToTwoDimensionalByteArray(Size size, byte[] m) {
            var result = new byte[size.Width, size.Height];
            var n = size.Width * size.Height;
            for (var i = 0; i < n; i++) {
                result[i / size.Height, i % size.Height] = m[i];
            }
            return result;
        }
        /// <summary>
        /// A 2x3 array gives "2|3|" followed by eight Base64 characters for its six flattened
        /// bytes.
        /// </summary>
        public static string ConvertToString(byte[,] v) {
            var builder = new StringBuilder();
            builder.Append(v.GetLength(0).ToString());
            builder.Append(Separator);
            builder.Append(v.GetLength(1).ToString());
            builder.Append(Separator);
            builder.Append(Convert.ToBase64String(ConvertToByteArray(v)));
            return builder.ToString();
        }
        public static byte[,] ConvertToTwoDimensionalByteArray(string s) {
            // RemoveEmptyEntries matters for empty arrays: a 0x0 array is written as "0|0|", which
            // splits into only two parts, so the payload index is checked before use.
            var sub = s.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
            // A missing payload reads as empty; fewer than two parts throw IndexOutOfRangeException;
            // a bad number throws FormatException from int.Parse.
            var bytes = Convert.FromBase64String(sub.Length > 2 ? sub[2] : string.Empty);
            return ConvertToTwoDimensionalByteArray(new Size(int.Parse(sub[0]), int.Parse(sub[1])), bytes);
        }
        //========================
        //case:  enum[enum]
        public static int[,] ConvertEnumToTwoDimensionalIntArray<T>(T[,] m) where T : struct, IConvertible  {
            var width = m.GetLength(0);
            var height = m.GetLength(1);
            var n = new int[width,height];
            for (int i = 0; i < width; i++) {
                for (int j = 0; j < height; j++) {
                    n[i,j] = (int)Convert.ChangeType(m[i, j], typeof(int));
                }
            }
            return n;
        }
        /// <summary>
        /// Enum.ToObject does not check that a number names a declared member, so unknown ints come
        /// back as unnamed enum values; if T is not an enum it throws ArgumentException.
        /// </summary>
        public static T[,] ConvertEnumToTwoDimensional<T>(int[,] m) where T : struct, IConvertible {
            var width = m.GetLength(0);
            var height = m.GetLength(1);
            var n = new T[width, height];
            for (int i = 0; i < width; i++) {
                for (int j = 0; j < height; j++) {
                    n[i, j] = (T)Enum.ToObject(typeof(T), m[i, j]);
                }
            }
            return n;
        }
        //========================
        //case: bool[]
        public static bool[,] ConvertToTwoDimensionalBoolArray(string s) {
            var sub = s.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
            return ConvertToTwoDimensionalBoolArray(new Size(int.Parse(sub[0]), int.Parse(sub[1])), Convert.FromBase64String(sub.Length > 2 ? sub[2] : string.Empty));
        }
        //========================
        //case: bool[]
        public static byte[] ConvertToByteArray(bool[] v) {
            // One byte per bool, 0 or 1, with no bit packing, so 8 bools take 8 bytes before
            // Base64.
            return v.Select(x => x == false ? (byte)0 : (byte)1).ToArray();
        }
        public static byte[] ConvertToByteArray(bool[,] v) {
            var size = new Size(v.GetLength(0), v.GetLength(1));
            var n = size.Width * size.Height;
            var result = new byte[n];
            for (var i = 0; i < n; i++) {
                result[i] = v[i / size.Height, i % size.Height] ? (byte)1 : (byte)0;
            }
            return result;
        }
        public static bool[] ConvertToBoolArray(byte[] v) {
            // Any nonzero byte reads as true, so {0, 2, 1} becomes {false, true, true}; bytes
            // written by ConvertToByteArray(bool[]) round-trip exactly.
            return v.Select(x => x == 0 ? false : true).ToArray();
        }
        /// <summary>
        /// Same layout and length rule as the byte rebuild: m needs at least width * height bytes.
        /// </summary>
        public static bool[,] ConvertToTwoDimensionalBoolArray(Size size, byte[] m) {
            var result = new bool[size.Width, size.Height];
            var n = size.Width * size.Height;
            for (var i = 0; i < n; i++) {
                result[i / size.Height, i % size.Height] = m[i] == 0 ? false : true;
            }
            return result;
        }
        /// <summary>
        /// Expects bare Base64 with no size prefix, as written by ConvertToString(bool[]); text
        /// from the two-dimensional writer fails to decode because of its '|' parts.
        /// </summary>
        public static bool[] ConvertToBoolArray(string s) {
            return ConvertToBoolArray(Convert.FromBase64String(s));
        }
        public static string ConvertToString(bool[] v) {
            return Convert.ToBase64String(ConvertToByteArray(v));
        }
        public static string ConvertToString(bool[,] v) {
            var builder = new StringBuilder();
            builder.Append(v.GetLength(0).ToString());
            builder.Append(Separator);
            builder.Append(v.GetLength(1).ToString());
            builder.Append(Separator);
            builder.Append(Convert.ToBase64String(ConvertToByteArray(v)));
            return builder.ToString();
        }
        //========================
        //case: int[]
        public static string ConvertToString(int[] v) {
            return Convert.ToBase64String(ConvertToByteArray(v));
        }
        /// <summary>
        /// The payload holds four bytes per element, so a 2x3 int array encodes 24 bytes after
        /// "2|3|".
        /// </summary>
        public static string ConvertToString(int[,] v) {
            var builder = new StringBuilder();
            builder.Append(v.GetLength(0).ToString());
            builder.Append(Separator);
            builder.Append(v.GetLength(1).ToString());
            builder.Append(Separator);
            builder.Append(Convert.ToBase64String(ConvertToByteArray(v)));
            return builder.ToString();
        }
        public static int[] ConvertToIntArray(int[,] v) {
            var size = new Size(v.GetLength(0), v.GetLength(1));
            var n = size.Width * size.Height;
            var result = new int[n];
            for (var i = 0; i < n; i++) {
                result[i] = v[i / size.Height, i % size.Height];
            }
            return result;
        }
        public static int[] ConvertToIntArray(byte[] v) {
            var unitSize = 4;
            // The four-byte buffer is reused on every pass; ToInt32 reads each value out before
            // the buffer is refilled.
            var temp = new byte[unitSize];
            // Integer division drops a trailing partial group: 10 bytes yield two ints and the
            // last two bytes are ignored.
            var count = v.Length / 4;
            var result = new int[count];
            for (var i = 0; i < count; i++) {
                for (var j = 0; j < unitSize; j++) {
                    temp[j] = v[unitSize * i + j];
                }
                var value = BitConverter.ToInt32(temp, 0);
                result[i] = value;
            }
            return result;
        }
        public static byte[] ConvertToByteArray(int[] v) {
            var unitSize = 4;
            var size = v.Length * unitSize;
            var result = new byte[size];
            var n = v.Length;
            for (var i = 0; i < n; i++) {
                // GetBytes writes the platform byte order that ToInt32 reads back, so the value 1
                // becomes 01 00 00 00 on a little-endian machine.
                var bytes = BitConverter.GetBytes(v[i]);
                for (var j = 0; j < unitSize; j++) {
                    result[i * unitSize + j] = bytes[j];
                }
            }
            return result;
        }
        /// <summary>
        /// Flattening first puts the bytes in the i / height, i % height order that the Size-based
        /// rebuild expects.
        /// </summary>
        public static byte[] ConvertToByteArray(int[,] v) {
            return ConvertToByteArray(ConvertToIntArray(v));
        }
        /// <summary>
        /// Bare Base64 with no size prefix, as written by ConvertToString(int[]).
        /// </summary>
        public static int[] ConvertToIntArray(string s) {
            return ConvertToIntArray(Convert.FromBase64String(s));
        }
        public static int[,] ConvertToTwoDimensionalIntArray(string s) {
            var sub = s.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
            return ConvertToTwoDimensionalIntArray(new Size(int.Parse(sub[0]), int.Parse(sub[1])), Convert.FromBase64String(sub.Length > 2 ? sub[2] : string.Empty));
        }
        /// <summary>
        /// Element i is read from bytes 4i through 4i + 3, so m must hold at least 4 * width *
        /// height bytes; a 2x3 target needs 24.
        /// </summary>
        public static int[,] ConvertToTwoDimensionalIntArray(Size size, byte[] m) {
            var unitSize = 4;
            var result = new int[size.Width, size.Height];
            var n = size.Width * size.Height;
            var bytes = new byte[unitSize];
            for (var i = 0; i < n; i++) {
                for (var j = 0; j < unitSize; j++) {
                    bytes[j] = m[unitSize * i + j];
                }
                var value = BitConverter.ToInt32(bytes, 0);
                result[i / size.Height, i % size.Height] = value;
            }
            return result;
        }
        //========================
        //case: uint[]
        public static string ConvertToString(uint[] v) {
            return Convert.ToBase64String(ConvertToByteArray(v));
        }
        public static string ConvertToString(uint[,] v) {
            var builder = new StringBuilder();
            builder.Append(v.GetLength(0).ToString());
            builder.Append(Separator);
            builder.Append(v.GetLength(1).ToString());
            builder.Append(Separator);
            builder.Append(Convert.ToBase64String(ConvertToByteArray(v)));
            return builder.ToString();
        }
        public static uint[] ConvertTouintArray(uint[,] v) {
            var size = new Size(v.GetLength(0), v.GetLength(1));
            var n = size.Width * size.Height;
            var result = new uint[n];
            for (uint i = 0; i < n; i++) {
                result[i] = v[i / size.Height, i % size.Height];
            }
            return result;
        }
        public static uint[] ConvertTouintArray(byte[] v) {
            uint unitSize = 4;
            var temp = new byte[unitSize];
            // As with ints, a trailing group of fewer than four bytes is dropped.
            var count = v.Length / unitSize;
            var result = new uint[count];
            for (uint i = 0; i < count; i++) {
                for (uint j = 0; j < unitSize; j++) {
                    temp[j] = v[unitSize * i + j];
                }
                var value = BitConverter.ToUInt32(temp, 0);
                result[i] = value;
            }
            return result;
        }
        public static byte[] ConvertToByteArray(uint[] v) {
            const int unitSize = 4;
            var size = v.Length * unitSize;
            var result = new byte[size];
            var n = v.Length;
            for (uint i = 0; i < n; i++) {
                var bytes = BitConverter.GetBytes(v[i]);
                for (int j = 0; j < unitSize; j++) {
                    result[i * unitSize + j] = bytes[j];
                }
            }
            return result;
        }
        public static byte[] ConvertToByteArray(uint[,] v) {
            return ConvertToByteArray(ConvertTouintArray(v));
        }
        public static uint[] ConvertTouintArray(string s) {
            return ConvertTouintArray(Convert.FromBase64String(s));
        }
        public static uint[,] ConvertToTwoDimensionaluintArray(string s) {
            var sub = s.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
            return ConvertToTwoDimensionaluintArray(new Size(int.Parse(sub[0]), int.Parse(sub[1])), Convert.FromBase64String(sub.Length > 2 ? sub[2] : string.Empty));
        }
        /// <summary>
        /// Same length rule as the int rebuild: m needs at least 4 * width * height bytes.
        /// </summary>
        public static uint[,] ConvertToTwoDimensionaluintArray(Size size, byte[] m) {
            const int unitSize = 4;
            var result = new uint[size.Width, size.Height];
            var n = size.Width * size.Height;
            var bytes = new byte[unitSize];
            for (uint i = 0; i < n; i++) {
                for (uint j = 0; j < unitSize; j++) {
                    bytes[j] = m[unitSize * i + j];
                }
                var value = BitConverter.ToUInt32(bytes, 0);
                result[i / size.Height, i % size.Height] = value;
            }
            return result;
        }
        //case: enum[,] type
        public static bool IsTwoDimensionalEnumArray(Type typeGrid) {
            if (typeGrid == null) { return false; }
            if (typeGrid.IsArray && typeGrid.HasElementType && typeGrid.GetElementType().IsEnum && typeGrid.GetArrayRank() == 2) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Handles an array whose enum type is known only at runtime; the check uses the value's
        /// own type, so an int[,] is rejected with an exception instead of being copied.
        /// </summary>
        public static int[,] ConvertTwoDimensionalEnumArrayToIntArray(Array value) {
            if (value == null) { return null; }
            if (!IsTwoDimensionalEnumArray(value.GetType())) { //check enum array
                throw new Exception("The value is not enum array.");
            }
            var width = value.GetLength(0);
            var height = value.GetLength(1);
            var indexes = new int[width, height];
            for (int i = 0; i < width; i++) {
                for (int j = 0; j < height; j++) {
                    // Convert.ToInt32 converts the boxed enum's underlying value, so one outside
                    // the int range throws OverflowException.
                    indexes[i, j] = Convert.ToInt32(value.GetValue(i, j));
                }
            }
            return indexes;
        }
        /// <summary>
        /// Only the target type is checked; value must be two-dimensional and hold integers that
        /// Enum.ToObject accepts, or GetLength(1) or ToObject throws.
        /// </summary>
        public static Array ConvertTwoDimensionalIntArrayToEnumArray(Array value, Type enumArrayType) {
            if (value == null) { return null; }
            if (!IsTwoDimensionalEnumArray(enumArrayType)) { //check enum array
                throw new Exception("The value is not enum array.");
            }
            var width = value.GetLength(0);
            var height = value.GetLength(1);
            var type = enumArrayType.GetElementType();
            // CreateInstance builds an array of the exact enum element type, so the result can be
            // cast to, for example, DayOfWeek[,]; reading from index 0 assumes value is
            // zero-based.
            var array = Array.CreateInstance(type, width, height);
            for (int i = 0; i < width; i++) {
                for (int j = 0; j < height; j++) {
                    // Numbers with no named member are kept as unnamed enum values rather than
                    // rejected.
                    array.SetValue(Enum.ToObject(type, value.GetValue(i, j)), i, j);
                }
            }
            return array;
        }
        //case: enum[] type
        public static bool IsEnumArray(Type typeGrid) {
            if (typeGrid == null) { return false; }
            if (typeGrid.IsArray && typeGrid.HasElementType && typeGrid.GetElementType().IsEnum && typeGrid.GetArrayRank() == 1) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The runtime type of value is checked, so passing an int[] throws instead of returning a
        /// copy.
        /// </summary>
        public static int[] ConvertEnumArrayToIntArray(Array value) {
            if (value == null) { return null; }
            if (!IsEnumArray(value.GetType())) { //check enum array
                throw new Exception("The value is not enum array.");
            }
            var width = value.GetLength(0);
            var indexes = new int[width];
            for (int i = 0; i < width; i++) {
                indexes[i] = Convert.ToInt32(value.GetValue(i));
            }
            return indexes;
        }
        /// <summary>
        /// Only enumArrayType is validated; each element of value goes through Enum.ToObject, which
        /// throws ArgumentException for a non-integral element.
        /// </summary>
        public static Array ConvertIntArrayToEnumArray(Array value, Type enumArrayType) {
            if (value == null) { return null; }
            if (!IsEnumArray(enumArrayType)) { //check enum array
                throw new Exception("The value is not enum array.");
            }
            var width = value.GetLength(0);
            var type = enumArrayType.GetElementType();
            // The result has the exact enum element type, so it can be cast to, for example,
            // DayOfWeek[].
            var array = Array.CreateInstance(type, width);
            for (int i = 0; i < width; i++) {
                array.SetValue(Enum.ToObject(type, value.GetValue(i)), i);
            }
            return array;
        }
    }
}
