using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace CyvaNex
{
    public static class DXHelper_Text
    {
		#region Fuction Constants & Structs


		/// <summary>
		/// This constants is used when you contain a XnaList of things as simple string
		/// Like a list of personages you are teaching to other: "List of members: \n• XXX\n• YYY\n• ZZZ". This constants is the pattern of separator of the items: each member is inside a line, and starts with •
		/// </summary>
		public const string Separator = "• ";
		/// <summary>
		/// Similar to Separator, but this one needs a new line for starts
		/// </summary>
		public const string NewLineSeparator = "\n" + Separator;
		public struct StringValue
		{
			public string String;
			public int Value;

			public StringValue(string text, int value)
			{
				String = text;
				Value = value;
			}

		}

		public struct StringRangeValue
		{
			public string String;
			public int Value1, Value2;

			public StringRangeValue(string text, int value1, int value2)
			{
				String = text;
				Value1 = value1;
				Value2 = value2;
			}
		}

		public enum JXTypeOfStringListMode
		{
			/// <summary>
			/// Es ist alles verfasst in ein string mit Limitierung per Zeichensetz
			/// For example: "XXX, YYY, ZZZ"
			/// </summary>
			One_Line,
			/// <summary>
			/// Es ist alles verfasst in mehrere string, per Zeile eins. 
			/// For example: "\n- XXX\n- YYY\n- ZZZ"
			/// </summary>
			Lines_With_Dash
		}
		#endregion


		#region Functions Strings

		/// <summary>
		/// Lowercases the text and keeps only a-z and the separators. A word made only of other
		/// letters or digits is dropped, so accented words split at the accent.
		/// </summary>
		public static int GetWordsCount(string text)
		{
			if (string.IsNullOrWhiteSpace(text)) return 0;
			StringBuilder s = new StringBuilder(); text = text.ToLower();
			foreach(char c in text)
			{
				if (c >= 'a' && c <= 'z'
					|| c == ' ' || c == '\n' || c == '\t' || c == '\r' || c == '|' || c == '.' || c == ',')
					s.Append(c);
			}
			text = s.ToString();

			return text.Split(new char[] { ' ', '\n', '\t', '\r', '|', '.', ',' }, StringSplitOptions.RemoveEmptyEntries).Count();
		}

		public static string StringFromSignedPercentaje(float value)
		{
			if(value>0)
				return "+"+((int)Math.Round(value * 100))+"%";
			if (value < 0)
				return ((int)Math.Round(value * 100)) + "%";
			// Zero gives "0 %" with a space, while other values have no space.
			return "0 %";
		}

		public static string StringFromPercentaje(float value)
        {
			if (value > 0)
				return ((int)Math.Round(value * 100)) + "%";
			if (value < 0)
				return ((int)Math.Round(value * 100)) + "%";
			return "0 %";
        }

		public static string StringFrom(float value)
		{
			// Whole values use the N0 path, which adds group separators for the current culture;
			// other values get two decimals.
			if (value == (int)value)
				return StringFrom((int)value);
			return value.ToString("F2");

		}

		public static string StringFrom(double value)
		{
			return value.ToString("F2");
		}

		public static string StringFrom(int value)
        {
			return value.ToString("N0");
        }
		public static string StringFrom(uint value)
		{
			return value.ToString("N0");
		}

		public static string StringFromSigned(int value)
		{
			if(value>0)
				return "+" + value.ToString();
			if (value < 0)
				return value.ToString();
			return "0";
		}

		/// <summary>
		/// Writes one X per ten, so 14 gives "XIV" and 40 gives "XXXX" rather than XL. Zero gives
		/// an empty string.
		/// </summary>
		public static string RomanNumberFrom(int n)
		{
			string resRomanNum = "";
			// Decenas
			for (int i = 0; i < n/10; i++)
				resRomanNum += "X";
			// Rest
			if (n%10==1)
				return resRomanNum + "I";
			if (n % 10 == 2)
				return resRomanNum + "II";
			if (n % 10 == 3)
				return resRomanNum + "III";
			if (n % 10 == 4)
				return resRomanNum + "IV";
			if (n % 10 == 5)
				return resRomanNum + "V";
			if (n % 10 == 6)
				return resRomanNum + "VI";
			if (n % 10 == 7)
				return resRomanNum + "VII";
			if (n % 10 == 8)
				return resRomanNum + "VIII";
			if (n % 10 == 9)
				return resRomanNum + "IX";
			return resRomanNum;
		}

		/// <summary>
		/// Adds quotes to string. Prevents from adding double new ones.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static string PutCommas(string s)
		{
			if (s == null) return "\"\"";
			// Strips quote characters only at the ends before wrapping, so inner quotes stay.
			return "\""+s.Trim((char)34)+"\"";
		}

		/// <summary>
		/// If text= "x" -> random.Value will be x regardless each time it is called. If text="x-y" random.Value will be a random value between x, y.
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <param name="defValue"></param>
		/// <returns></returns>
		public static int ParseRandomRange(string text, int defValue, Random random = null)
		{
			if (random == null) random = DXScene.GlobalRandom;
			if(text.Contains(','))
            {
				double d = double.Parse(GetNormalizedStringFromNumber(text));
				if (random.NextDouble() <= d) return 1;
				return 0;
            }
			// A leading minus splits as well, so negative numbers are not supported here.
			string[] values = text.Split('-');
			if (values.Length > 1)
				return random.Next(int.Parse(values[0]), int.Parse(values[1])+1);
			if (values.Length == 1)
				return int.Parse(values[0]);
			return defValue;
		}

		/// <summary>
		/// Toma el rango en un array de dos -> [0]=min, [1]=max
		/// </summary>
		/// <param name="text"></param>
		/// <param name="defValue"></param>
		/// <returns></returns>
		public static int[] ParseRange(string text, int defValue)
		{
			string[] values = text.Split('-');
			if (values.Length > 1)
				return new int[] { int.Parse(values[0]), int.Parse(values[1]) };
			if (values.Length == 1)
				return new int[] { int.Parse(values[0]), int.Parse(values[0]) };
			return new int[] { defValue, defValue };
		}

		/// <summary>
		/// Get a parenthesis contents representing an additional value
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static KeyValuePair<string, string> ParseStringValueAsDescription(string text)
		{
			string[] split = text.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
			// split[0] throws when the text is empty or made only of parentheses.
			KeyValuePair<string, string> res = new KeyValuePair<string, string>(split[0], null);
			if (split.Length > 1)
			{
				if (split[1].Contains(",") || split[1].Contains("."))
				{
					// A decimal value is shown as a percentage, so 0.25 becomes " (25%)". A zero
					// value returns no description.
					if (ParseFloat(split[1]) == 0) return res;
					else res = new KeyValuePair<string, string>(res.Key, " (" + StringFromPercentaje(ParseFloat(split[1])) + ")");
				}
				else
				{
					res = new KeyValuePair<string, string>(res.Key, " (" + split[1] + ")");
				}
			}
			return res;
		}

		/// <summary>
		/// Toma el valor en un string asi -> "Ejemplo(x)", donde x es un numero o un rango de valores separados por '-'. EL struct devuelto es "Ejemplo" & número aleatorio.
		/// </summary>
		/// <param name="text"></param>
		public static StringValue ParseStringRandomValue(string text, int defValue, Random random = null)
		{
			StringValue res = new StringValue(null, defValue);
			string[] split = text.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
			res.String = split[0]; res.Value = defValue;
			if (split.Length > 1)
				res.Value = ParseRandomRange(split[1], defValue, random);
			return res;
		}

		/// <summary>
		/// Take range like this -> "Ejemplo(min;max)" or min;max
		/// </summary>
		/// <param name="text"></param>
		public static DXRange<int> ParseStringRangeInt(string text)
        {
			if (string.IsNullOrWhiteSpace(text))
				return null;

			DXRange<int> res = new DXRange<int>();
			// With a name, only the part in parentheses is read, so "Name(1;5)" parses as "1;5".
			if (text.Contains("(")) text = text.Split('(', ')')[1];
			string[] split = text.Split(new char[] { '(', ')', ';' }, StringSplitOptions.RemoveEmptyEntries);
			if(split.Length==1)
            {
				int value = int.Parse(split[0]);
				res.First = value; res.Last = value;
				return res;
            }
			res.First = int.Parse(split[0]);
			res.Last = int.Parse(split[1]);
			return res;
		}

		/// <summary>
		/// Toma el valor en un string asi -> "Ejemplo(x)", donde x es un numero. EL struct devuelto es "Ejemplo" & x
		/// </summary>
		/// <param name="text"></param>
		public static StringRangeValue ParseStringRangeValue(string text, int defValue)
		{
			StringRangeValue res = new StringRangeValue(null, defValue, defValue);
			string[] split = text.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
			res.String = split[0]; res.Value1 = defValue; res.Value2 = defValue;
			if (split.Length > 1)
			{
				int[] range = ParseRange(split[1], defValue);
				res.Value1 = range[0];
				res.Value2 = range[1];
			}
			return res;
		}

		public static string FirstCharacterInCapitalInAllWords(string phrase)
		{
			string result = "";
			string[] sp = phrase.Split(' ');
			foreach (string word in sp)
			{
				// An empty word, such as one produced by two spaces in a row, adds only its space.
				if (word.Length > 0)
					result += word.Substring(0, 1).ToUpper() + word.Substring(1).ToLower();
				result = $"{result} ";
			}
			return result.Trim();
		}

		public static string FirstCharacterInCapital(string word)
		{
			if (word == null || string.IsNullOrWhiteSpace(word)) return word;
			return word.Substring(0, 1).ToUpper() + word.Substring(1);
		}

		/// <summary>
		/// Elimina los acentos de la palabra, los caracteres raros y enmaquetada en mayusculas.
		/// </summary>
		/// <param name="word"></param>
		/// <returns></returns>
		public static string NormalizeWord(string word)
		{
			word = word.ToUpper().Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U");
			// Every character that is not A-Z or 0-9 is dropped, so "NO-ONE" becomes "NOONE".
			word = new string(word.Where(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')).ToArray());
			return word;
		}

		/// <summary>
		/// Compara si dos palabras son iguales (se ignoran los acentos, los caracteres raros y mayus/minus)
		/// </summary>
		/// <param name="word"></param>
		/// <returns></returns>
		public static bool CompareWords(string word1, string word2)
		{
			return NormalizeWord(word1) == NormalizeWord(word2);
		}

		#endregion

		#region Functions Parse

		/// <summary>
		/// A text that does not parse gives defValue.
		/// </summary>
		public static float ParseFloat(string text, float defValue = 0.0f)
		{
			string number = GetNormalizedStringFromNumber(text);
			return System.Single.TryParse(number, out float value) ? value : defValue;
		}

		public static double ParsDouble(string text, double defValue = 0.0)
		{
			string number = GetNormalizedStringFromNumber(text);
			return System.Double.TryParse(number, out double value) ? value : defValue;
		}

		/// <summary>
		/// Convierte un texto en numero.
		/// </summary>
		/// <param name="text"></param>
		/// <param name="defValue"></param>
		/// <returns></returns>
		public static double ParseDouble(string text, double defValue = 0.0)
		{
			string number = GetNormalizedStringFromNumber(text);
			return System.Double.TryParse(number, out double value) ? value : defValue;
		}

		public static int ParseInt(string text, int defValue = 0)
		{
			string number = GetNormalizedStringFromNumber(text);
			return System.Int32.TryParse(number, out int value) ? value : defValue;
		}

		public static string Replace(string text, IDictionary<string, string> matchs)
        {
			foreach (var kvp in matchs)
				text = text.Replace(kvp.Key, kvp.Value);
			return text;
		}

		public static string RemoveAcents(string text)
        {
			return Replace(text, new Dictionary<string, string>
			{
				{ "Á", "A" }, { "É", "E" }, { "Í", "I" }, { "Ó", "O" }, { "Ú", "U" },  { "á", "a" }, { "é", "e" }, { "í", "i" }, { "ó", "o" }, {"ú","u" }
			});
        }
        #endregion


        #region Functions Charactes

        public static bool IsAlphabetic(char c)
        {
			return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        public static bool IsNumber(char c)
        {
			return c >= '0' && c <= '9';
        }

        #endregion

        #region Functions Non Publics

        /// <summary>
        /// Deja solo los digitos y los separadores posibles (. - ,) útiles para convertir luego el string en numero. Mantiene el último separador posible, que es el decimal.
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static string GetNormalizedStringFromNumber(string number)
		{
			if (number == null) return null;
			string more_valid = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
			number = number.Replace(".", more_valid);
			number = number.Replace(",", more_valid);
			while (true)
			{
				int i = number.IndexOf(more_valid);
				if (i < 0)
					break;
				if (i == number.LastIndexOf(more_valid))
					break;
				number = number.Remove(i, more_valid.Length);
			}
			return number;
		}
		#endregion

		#region Funciones String Basics

		/// <summary>
		/// Lo que puede esperar es un Nombre de clase ObjetosDelJuego.Enemigos.Murcielago
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public static string GetNormalizedTypeName(string name)
		{
			StringBuilder s = new StringBuilder();
			foreach (char c in name)
				if (IsAlphabetic(c) || (s.Length>1 && (IsNumber(c) || c=='_')) ) s.Append(c);
			return s.ToString();
		}

		#endregion
	}
}
