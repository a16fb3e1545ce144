using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CyvaNex.Serialization;

namespace CyvaNex {

    /// <summary>
    /// Values by row id and column name: Cols maps a column name to its index inside each row's
    /// string array.
    /// </summary>
    public class DXTable {

        #region Members

        public Dictionary<string, int> Cols { get; set; }
        public Dictionary<string, string[]> Rows { get; set; }

        public int NRows => Rows.Count;
        public int NCols => Cols.Count;

        public string Name { get; set; }

        #endregion

        public int GetWordsCount(params string[] cols) {

            var nRet = 0;
            foreach (var col in cols) {
                // Column names are matched ignoring case; an unknown column yields index 0, so the
                // first column is counted.
                var nCol = Cols.FirstOrDefault(c => c.Key.ToUpper() == col.ToUpper()).Value;
                nRet += Rows.SumFast(r => DXHelper_Text.GetWordsCount(r.Value[nCol]));
            }

            return nRet;
        }

        #region Data Access

        /// <summary>
        ///     Obtiene un valor de la tabla como string.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        [ExcludeFromSerialization]
        public string this[string id, string col] {
            // Any failure, such as an unknown row or column, returns null instead of throwing, so
            // every typed getter below then gives its default or null.
            get {
                try {
                    return Rows[id][Cols[col]];
                } catch {
                    return null;
                }
            }
        }

        public List<string> GetAsStringList(string id, string col) {

            var value = GetAsString(id, col);

            if (string.IsNullOrWhiteSpace(value))
                return new List<string>();

            // Splits on spaces only, unlike GetAsList which splits on ';' and ','.
            return value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como string.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public string GetAsString(string id, string col) {
            return this[id, col];
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como entero, o nulo
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public int? GetAsIntOrNull(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return null;

            return DXHelper_Text.ParseInt(value);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como booleano, o nulo
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public bool? GetAsBoolOrNull(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Case-sensitive letter test anywhere in the value: "Si", "Yes", "True" are true, and
            // false letters win, so "FALSE" (it contains 'S' too) is false.
            if ((value.Contains('S') || value.Contains('Y') || value.Contains('T')) && !value.Contains('N') && !value.Contains('F'))
                return true;

            if (value.Contains('N') || value.Contains('F'))
                return false;

            // Values without any known letter give null, not false.
            return null;
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como float, o nulo
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public float? GetAsFloatOrNull(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return null;

            return DXHelper_Text.ParseFloat(value, 0f);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como entero, con un valor por defecto
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public int GetAsInt(string id, string col, int defValue = 0) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return defValue;

            return DXHelper_Text.ParseInt(value, defValue);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como rango de enteros, o nulo
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public DXRange<int> GetAsRangeInt(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return null;

            return DXHelper_Text.ParseStringRangeInt(value);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como entero aleatorio de un rango, con un valor por defecto
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public int GetAsRandomInt(string id, string col, int defValue = 0) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return defValue;

            // Any parse failure is rethrown with the row and column in the message; the inner
            // exception is dropped.
            try {
                return DXHelper_Text.ParseRandomRange(value, defValue);
            } catch {
                throw new Exception("JXTable Error Parsing DXRandom Int for ID = " + id + " and COL = " + col);
            }

        }

        /// <summary>
        ///     Obtiene un valor de la tabla como float, con un valor por defecto
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public float GetAsFloat(string id, string col, float defValue = 0f) {

            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return defValue;

            return DXHelper_Text.ParseFloat(value, defValue);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como double, con un valor por defecto
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public double GetAsDouble(string id, string col, double defValue = 0.0) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return defValue;

            return DXHelper_Text.ParseDouble(value, defValue);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como double, o un valor nulo
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public double? GetAsDoubleOrNull(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return null;

            return DXHelper_Text.ParseDouble(value, 0.0);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como bool, con un valor por defecto
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public bool GetAsBool(string id, string col, bool defValue = false) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return defValue;

            if ((value.Contains('S') || value.Contains('Y') || value.Contains('T')) && !value.Contains('N') && !value.Contains('F'))
                return true;

            if (value.Contains('N') || value.Contains('F'))
                return false;

            return defValue;
        }

        public List<T> GetAsListOfEnum<T>(string id, string col) {

            var ret = new List<T>();

            var value = this[id, col];
            if (string.IsNullOrWhiteSpace(value))
                return ret;

            // Names must match enum members exactly, and an unknown name throws from Enum.Parse.
            var enums = value
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var e in enums)
                ret.Add((T)Enum.Parse(typeof(T), e));

            return ret;
        }

        public object GetAsEnum(Type type, string id, string col, object defaultValue = null) {
            var value = this[id, col];

            try {
                if (string.IsNullOrWhiteSpace(value))
                    return defaultValue;

                // Lets a nullable enum type be read through its underlying enum.
                if (!type.IsEnum)
                    return Enum.Parse(Nullable.GetUnderlyingType(type), value);

                return Enum.Parse(type, value);
            } catch {
                throw new Exception("XLS Parsing: The Enum value " + value + " doesn't belong to type " + type.Name);
            }
        }

        public T GetAsEnum<T>(string id, string col, T defaultValue = default(T)) {

            var value = this[id, col];

            try {

                // The empty check is inside the try, but returns before anything can throw.
                if (string.IsNullOrWhiteSpace(value))
                    return defaultValue;

                if (!typeof(T).IsEnum)
                    return (T)Enum.Parse(Nullable.GetUnderlyingType(typeof(T)), value);

                return (T)Enum.Parse(typeof(T), value);

            } catch {
                throw new Exception("XLS Parsing: The Enum value " + value + " doesn't belong to type " + typeof(T).Name);
            }
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como un valor float de segundos
        ///     Formatos válidos = [30.5 | 1D | 2H | 3M | 4S]
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public float GetAsTimeInSeconds(string id, string col, float defValue = 0f) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return defValue;

            // Only the first unit found counts, checked in order D, H, M, S: "1D" gives 86400
            // seconds, "30.5" stays 30.5 seconds. Either '.' or ',' is read as the decimal
            // separator, as the other number getters do.
            value = DXHelper_Text.GetNormalizedStringFromNumber(value.ToUpper().Trim());

            if (value.Contains("D"))
                return float.Parse(value.Replace("D", "")) * 24 * 3600;

            if (value.Contains("H"))
                return float.Parse(value.Replace("H", "")) * 3600;

            if (value.Contains("M"))
                return float.Parse(value.Replace("M", "")) * 60;

            if (value.Contains("S"))
                return float.Parse(value.Replace("S", ""));

            return float.Parse(value);
        }

        /// <summary>
        ///     Obtiene un valor de la tabla como color, con un valor por defecto
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public Color GetAsColor(string id, string col, Color defValue) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return defValue;

            var sPar = value.Split(';');

            // Fewer than three ';' parts is read as a color name; an unknown name gives a color
            // with all-zero components, not the default.
            if (sPar.Length < 3)
                return Color.FromName(value);

            // Three parts give R;G;B, fully opaque; components outside 0..255 make FromArgb throw,
            // and parts after the third are ignored.
            return Color.FromArgb(int.Parse(sPar[0]), int.Parse(sPar[1]), int.Parse(sPar[2]));

        }

        /// <summary>
        ///     Obtiene un valor de la tabla como color, o valor nulo.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        public Color? GetAsColorOrNull(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Reads names only; R;G;B text is not parsed here.
            return Color.FromName(value);
        }

        public DXTable() {
            Cols = new Dictionary<string, int>();
            Rows = new Dictionary<string, string[]>();
        }

        public List<T> GetAsList<T>(string id, string col) {

            var value = this[id, col];

            // Returns null rather than an empty list, unlike GetAsListOfEnum.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var list = value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (list.Length == 0)
                return null;

            if (typeof(T) == typeof(int))
                return list.Select(w => (T)Convert.ChangeType(DXHelper_Text.ParseInt(w, 0), typeof(T))).ToList();

            if (typeof(T) == typeof(string))
                return list.Select(w => (T)Convert.ChangeType(w, typeof(T))).ToList();

            // Only int and string are supported; any other T gives null.
            return null;
        }

        public SizeF GetAsSizeF(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return default(SizeF);

            var nums = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => DXHelper_Text.ParseFloat(s)).ToArray();

            if (nums.Length == 0)
                return default(SizeF);


            // One number gives a square size, e.g. "32" gives 32 by 32; extra numbers after the
            // second are ignored.
            if (nums.Length == 1)
                return new SizeF(nums[0], nums[0]);

            return new SizeF(nums[0], nums[1]);
        }

        public Size GetAsSize(string id, string col) {
            var value = this[id, col];

            if (string.IsNullOrWhiteSpace(value))
                return default(Size);

            var nums = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => DXHelper_Text.ParseInt(s)).ToArray();

            if (nums.Length == 0)
                return default(Size);


            if (nums.Length == 1)
                return new Size(nums[0], nums[0]);

            return new Size(nums[0], nums[1]);
        }


        #endregion

    }

}
