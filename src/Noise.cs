using System;

namespace CyvaNex
{
	/// <summary>
	/// 3D simplex noise after Stefan Gustavson's public-domain "Simplex noise demystified", scaled
	/// to [0,1]. The permutation table is a fixed shuffle, so the same coordinates always give the
	/// same value.
	/// </summary>
	public static class Noise
	{
		private const double F3 = 1.0 / 3.0, G3 = 1.0 / 6.0;

		// The twelve gradients point to the edge midpoints of a cube.
		private static readonly int[] _Grad3 = { 1,1,0, -1,1,0, 1,-1,0, -1,-1,0, 1,0,1, -1,0,1, 1,0,-1, -1,0,-1, 0,1,1, 0,-1,1, 0,1,-1, 0,-1,-1 };
		private static readonly int[] _Perm = CreatePermutation();

		private static int[] CreatePermutation()
		{
			// Fisher-Yates shuffle of 0..255 driven by a fixed xorshift, doubled to skip index wrapping.
			var p = new int[512];
			for (int i = 0; i < 256; i++) p[i] = i;
			uint s = 2463534242;
			for (int i = 255; i > 0; i--)
			{
				s ^= s << 13; s ^= s >> 17; s ^= s << 5;
				int j = (int)(s % (uint)(i + 1));
				int tmp = p[i]; p[i] = p[j]; p[j] = tmp;
			}
			for (int i = 0; i < 256; i++) p[i + 256] = p[i];
			return p;
		}

		/// <summary>
		/// Sum of octaves: octave i samples at 2^i times the frequency with half the weight of the
		/// one before; the weighted mean stays in [0,1].
		/// </summary>
		public static float GetOctaveNoise(double x, double y, double z, int octaves)
		{
			double sum = 0, weight = 0, amplitude = 1, frequency = 1;
			for (int i = 0; i < octaves; i++)
			{
				sum += amplitude * GetNoise(x * frequency, y * frequency, z * frequency);
				weight += amplitude;
				amplitude *= 0.5;
				frequency *= 2;
			}
			return (float)(sum / weight);
		}

		/// <summary>
		/// Simplex noise at (x,y,z) in [0,1]; features are about one unit apart.
		/// </summary>
		public static float GetNoise(double x, double y, double z)
		{
			// Skew the input space to find the simplex cell, then unskew back to its origin.
			double s = (x + y + z) * F3;
			int i = (int)Math.Floor(x + s), j = (int)Math.Floor(y + s), k = (int)Math.Floor(z + s);
			double t = (i + j + k) * G3;
			double x0 = x - (i - t), y0 = y - (j - t), z0 = z - (k - t);

			// Which of the six tetrahedra of the cube holds the point: offsets of its 2nd and 3rd corners.
			int i1, j1, k1, i2, j2, k2;
			if (x0 >= y0)
			{
				if (y0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
				else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
				else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
			}
			else
			{
				if (y0 < z0) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
				else if (x0 < z0) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
				else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
			}

			int ii = i & 255, jj = j & 255, kk = k & 255;
			double n = Corner(x0, y0, z0, _Perm[ii + _Perm[jj + _Perm[kk]]])
				+ Corner(x0 - i1 + G3, y0 - j1 + G3, z0 - k1 + G3, _Perm[ii + i1 + _Perm[jj + j1 + _Perm[kk + k1]]])
				+ Corner(x0 - i2 + 2 * G3, y0 - j2 + 2 * G3, z0 - k2 + 2 * G3, _Perm[ii + i2 + _Perm[jj + j2 + _Perm[kk + k2]]])
				+ Corner(x0 - 1 + 3 * G3, y0 - 1 + 3 * G3, z0 - 1 + 3 * G3, _Perm[ii + 1 + _Perm[jj + 1 + _Perm[kk + 1]]]);

			// 32 scales the sum to about [-1,1].
			return (float)((32 * n + 1) * 0.5);
		}

		/// <summary>Contribution of one simplex corner: radial falloff times gradient dot offset.</summary>
		private static double Corner(double x, double y, double z, int hash)
		{
			double t = 0.6 - x * x - y * y - z * z;
			if (t < 0) return 0;
			int g = (hash % 12) * 3;
			t *= t;
			return t * t * (_Grad3[g] * x + _Grad3[g + 1] * y + _Grad3[g + 2] * z);
		}
	}
}
