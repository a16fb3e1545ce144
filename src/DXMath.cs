using System;
using System.Linq;

namespace CyvaNex
{
	/// <summary>
	/// Improved helper functions
	/// </summary>
	public static class DXMath
	{
		#region Trigonometry

		public const double PI = Math.PI; // 3.1415926535897931;
		public const float PI_F = (float)Math.PI;
		public const float PI_DIV_180_F = 0.017453292f;
		public const float PI_DIV_180_INV_F = 57.29578f;
		public const float PI_INV_F = 1f / (float)Math.PI; // 0.318309873;

		public const double PI_DIV_180 = Math.PI / 180; // 0.0174532925199433;
		public const double PI_DIV_180_INV = 180 / Math.PI; // 57.295779513082323;
		public const double PI_Inverse = 1 / Math.PI; // 0.318309886183791;

		// Cache for Sin/Cosin values, used for faster rotation calculations
		public static readonly float[] SinCacheF = Enumerable.Range(0, 360).Select(x => (float)Math.Sin(x * PI_DIV_180)).ToArray();
		/// <summary>
		/// There are 360 entries, one per whole degree from 0 to 359, stored as float. Fractional
		/// angles are not covered.
		/// </summary>
		public static readonly float[] CosCacheF = Enumerable.Range(0, 360).Select(x => (float)Math.Cos(x * PI_DIV_180)).ToArray();

		public const float SquareRoot2f = 1.41421356f;
		public const double SquareRoot2 = 1.41421356237309504880168872420969807856967187537694;

		// Functions that use the sine cache
		public static float Sin(int angle) { return SinCacheF[Mod(angle, 360)]; }
		/// <summary>
		/// Any int angle is wrapped with Mod first, so -90 reads entry 270 and 720 reads entry 0.
		/// </summary>
		public static float Cos(int angle) { return CosCacheF[Mod(angle, 360)]; }

		#endregion

		#region Collections

		/// <summary>
		/// Assumes min &lt;= max. min is checked first, so with min &gt; max a low value returns
		/// min.
		/// </summary>
		public static float Limit(float min, float value, float max)
		{
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		public static int Limit(int min, int value, int max)
		{
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		public static int Limit(short min, short value, short max)
		{
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		public static double Limit(double min, double value, double max)
		{
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		public static long Limit(long min, long value, long max)
		{
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		public static uint Limit(uint min, uint value, uint max)
		{
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}

		// Fast calculation
		public static float Pow(float value, int exp)
		{
			float r = 1f;
			if (exp == 0) return r;
			if (exp > 0)
			{
				for (int i = 0; i < exp; i++) r *= value;
				return r;
			}
			// A negative exponent multiplies |exp| times and takes the reciprocal. Pow(2, -2) =
			// 1/4, and a zero value gives infinity.
			for (int i = 0; i < -exp; i++) r *= value;
			return 1 / r;
		}
		/// <summary>
		/// Square-and-multiply over the bits of power. The first loop shifts until the highest set
		/// bit reaches the sign bit; each later bit squares and, if set, also multiplies by x.
		/// Products wrap on uint overflow in an unchecked context.
		/// </summary>
		public static uint Pow(uint x, short power)
		{
			if (power == 0) return 1;
			if (power == 1) return x;
			if (power == 2) return x * x;
			// http://www.codeproject.com/Articles/101613/C-Implementing-a-fast-power-function
			int k = 15;
			while ((power <<= 1) >= 0) --k;
			// The leading bit seeds pow with x. For power 3 the one remaining bit gives pow = x *
			// x * x.
			uint pow = x;
			while (--k > 0) pow *= pow * (uint)(((power <<= 1) < 0) ? x : 1);
			return pow;
		}

		/// <summary>
		/// Gets the maximum value beween the series of values (supports any number of params)
		/// </summary>
		public static int Max(int value1, params int[] values)
		{
			// With no extra values, value1 is returned without calling Max on an empty array,
			// which would throw.
			if (values.Length == 0) return value1;
			return Math.Max(values.Max(), value1);
		}
		public static float Max(float value1, params float[] values)
		{
			if (values.Length == 0) return value1;
			return Math.Max(values.Max(), value1);
		}
		public static double Max(double value1, params double[] values)
		{
			if (values.Length == 0) return value1;
			return Math.Max(values.Max(), value1);
		}

		/// <summary>
		/// Gets the minimum value beween the series of values (supports any number of params)
		/// </summary>
		public static int Min(int value1, params int[] values)
		{
			if (values.Length == 0) return value1;
			return Math.Min(values.Min(), value1);
		}
		public static float Min(float value1, params float[] values)
		{
			if (values.Length == 0) return value1;
			return Math.Min(values.Min(), value1);
		}
		public static double Min(double value1, params double[] values)
		{
			if (values.Length == 0) return value1;
			return Math.Min(values.Min(), value1);
		}

		// x % 360 in .net returns negative values if we pass a negative angle
		// to normalize the value
		public static int Mod(int k, int n)
		{
			// C# % keeps the sign of the dividend. Adding n maps -90 with n = 360 to 270, so the
			// result lies in [0, n) for positive n.
			if ((k %= n) < 0) return k + n;
			return k;
		}
		public static float Mod(float k, int n)
		{
			if ((k %= n) < 0) return k + n;
			return k;
		}

		#endregion

		#region Cached random numbers

		/// <summary>
		/// Influences a value up or down by a variation. Variate is useful for doing color variation, points randomization, etc.
		/// It uses a factor instead of random to have a consistency of randomization. When using +-factor-based calculations, the object
		/// will change too much and the result would not be consistent.
		/// </summary>
		/// <param name="factor">The factor should be a value between 0 and 1 (including 1)</param>
		public static double Variate(double value, double variation, double factor)
		{
			// factor 0 gives value - variation, 0.5 gives value and 1 gives value + variation. For
			// value 100, variation 10 and factor 0.75 the result is 105.
			return value + (variation * ((factor * 2d) - 1d));
		}
		public static float Variate(float value, float variation, float factor)
		{
			return value + (variation * ((factor * 2f) - 1f));
		}
		public static int Variate(int value, int variation, float factor)
		{
			// The order of operations determines the max&min, modifying it can make the value to not have the max/min bounds
			return value + (int)Math.Round(variation * ((factor * 2f) - 1f));
		}

		#endregion
	}
}
