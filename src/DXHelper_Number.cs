using System;
using System.Linq;
using System.Globalization;

namespace CyvaNex
{
    public static class DXHelper_Number
    {
		/// <summary>
		/// 0xC0A is the LCID for Spanish (Spain).
		/// </summary>
		public static CultureInfo SpanishCulture = CultureInfo.GetCultureInfo(0xC0A);


		/// <summary>
		/// Rounds up to the next power of two, so 5 becomes 8 and 8 stays 8. Values up to 0 give a
		/// log of NaN or negative infinity.
		/// </summary>
		public static float NearestPower2(float value)
		{
			float log2 = (float)Math.Log(value, 2);
			int intLog2 = (int)log2;

			// Devuelves 2^(entero superior)
			if (log2 > intLog2)
				return (float)Math.Pow(2, intLog2 + 1);
			// Devuelves 2^(entero)
			return (float)Math.Pow(2, intLog2);
		}

		private static int RoundTo5Multiple(int n)
		{
			return RoundToMultipleOf(n, 5);
		}
		private static int RoundTo2Multiple(int n)
		{
			return RoundToMultipleOf(n, 2);
		}

		/// <summary>
		/// Change the number to the closest multiple of module; from half the module upwards it increases.
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public static int RoundToMultipleOf(int n, int module)
		{
			// For negative n the remainder is negative, so values always move toward zero. For
			// example RoundToMultipleOf(8,5) gives 10 and RoundToMultipleOf(-8,5) gives -5.
			if (n % module >= (module / 2.0f))
				return (n / module + 1) * module;
			else
				return n / module * module;
		}

		/// <summary>
		/// Change the number to the closest multiple of module; from half the module upwards it increases.
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public static float RoundToMultipleOf(float n, int module)
		{
			if ((n % module) >= (module / 2.0f))
				return ((int)(n / module) + 1) * module;
			else
				return (int)(n / module) * module;
		}

		/// <summary>
		/// Retorna un numero simplificado que se redondea a centenar, millar o decena dependiendo de las longitudes.
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public static int SimplifyNumber(int n)
		{
			bool isNegative = n < 0;
			// Abs(int.MinValue) would overflow, so the value is first moved one step toward zero.
			if (n == int.MinValue)
				n = -2147483647;
			n = Math.Abs(n);
			// Redondear a múltiplo de 100
			if (n > 10000) n = RoundToMultipleOf(n, 100);

			// Redondear a múltiplo de 50
			else if (n > 5000) n = RoundToMultipleOf(n, 50);

			// Redondear a múltiplo de 20
			else if (n > 2000) n = RoundToMultipleOf(n, 20);

			// Redondear a decena
			else if (n > 1000) n = RoundToMultipleOf(n, 10);

			// Redondear a múltiplo de 5
			else if (n > 200) n = RoundToMultipleOf(n, 5);

			// Redondear a múltiplo de 2
			else if (n > 50) n = RoundToMultipleOf(n, 2);
			if (isNegative)
				return -n;
			return n;
		}

		/// <summary>
		/// Retorna un numero simplificado que se redondea a centenar, millar o decena dependiendo de las longitudes.
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public static int SimplifyNumber(float f)
		{
			return SimplifyNumber((int)Math.Round(f));
		}

		/// <summary>
		/// Same as the previous, but less exact
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public static int SimplifyNumberHard(int n)
		{
			bool isNegative = n < 0;
			if (n == int.MinValue)
				n = -2147483647;
			n = Math.Abs(n);
			// Redondear a millar
			if (n > 10000) n = RoundToMultipleOf(n, 1000);

			// Redondear a múltiplo de 500
			else if (n > 5000) n = RoundToMultipleOf(n, 500);

			// Redondear a múltiplo de 200
			else if (n > 2000) n = RoundToMultipleOf(n, 200);

			// Redondear a centenar
			else if (n > 1000) n = RoundToMultipleOf(n, 100);

			// Redondear a múltiplo de 50
			else if (n > 500) n = RoundToMultipleOf(n, 50);

			// Redondear a múltiplo de 20
			else if (n > 200) n = RoundToMultipleOf(n, 20);

			// Redondear a decena
			else if (n > 100) n = RoundToMultipleOf(n, 10);

			// Redondear a múltiplo de 5
			else if (n > 50) n = RoundToMultipleOf(n, 5);

			// Redondear a múltiplo de 2
			else if (n > 10) n = RoundToMultipleOf(n, 2);
			if (isNegative)
				return -n;
			return n;
		}

		/// <summary>
		/// Retorna un numero simplificado que se redondea a centenar, millar o decena dependiendo de las longitudes.
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public static int SimplifyNumberHard(float f)
		{
			return SimplifyNumberHard((int)Math.Round(f));
		}

		/// <summary>
		/// Dice si es o no es 2 elevado a un entero.
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public static bool IsPower2(int p)
		{
			// Negative values never match, because the loop only reaches 2^30.
			if (p == 0) return false;
			int n = 1;
			for (int i = 1; i < sizeof(int) * 8; i++)
			{
				if (n == p) return true;
				n <<= 1;
			}
			return false;
		}

		/// <summary>
		/// En C#, el operador % de los numeros negativos devuelve negativo. En realidad el resto sigue siendo positivo en las matemáticas, el % no debería de devolver numeros negativos. Esta funcion nos sirve para que eso se cumpla.
		/// Por ejemplo: -2 % 10 deberia de ser 8.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="n"></param>
		/// <returns></returns>
		public static float PositiveMod(float a, int n)
		{
			// The extra + n and second % turn a negative remainder positive; for example -2 with
			// n=10 gives 8.
			return ((a % n) + n) % n;
		}

		public static int PositiveMod(int a, int n)
		{
			return ((a % n) + n) % n;
		}

		public static float ParseFloat(string value)
		{
			// Digits after the separator become the fraction, so "3,25" gives 3 + 25/100 = 3.25;
			// a minus sign applies to the fraction too.
			string [] split = DXEXtensions_String.Split(value, true, new char[] { ',', '.' });
			if (split.Length == 1)
				return int.Parse(split[0]);
			return int.Parse(split[0]) + (split[0].StartsWith("-") ? -1 : 1) * (int.Parse(split[1]) / DXMath.Pow(10,split[1].Length));
		}

		public static float ParseSpanishFloat(string value)
        {
			return float.Parse(value, SpanishCulture);
		}
	}
}
