/*
 * Scales a 3D point per axis and samples Noise. GetNoise multiplies x, y and z by XScale, YScale
 * and ZScale, then calls Noise.GetOctaveNoise with Octaves when Octaves exceeds 1, otherwise
 * Noise.GetNoise. The write-only Scale sets both the X and Y scales.
 */
using System;

namespace CyvaNex
{
	class NoiseGen
	{
		public double Scale
		{
			set
			{
				XScale = value;
				YScale = value;
			}
		}

		public double XScale = 0.02;
		public double YScale = 0.02;
		public double ZScale = 1;
		public Byte Octaves = 1;

		public NoiseGen()
		{
		}

		public NoiseGen(double pScale, Byte pOctaves)
		{
			XScale = pScale;
			YScale = pScale;
			Octaves = pOctaves;
		}

		public NoiseGen(double pXScale, double pYScale, Byte pOctaves)
		{
			XScale = pXScale;
			YScale = pYScale;
			Octaves = pOctaves;
		}

		public float GetNoise(double x, double y, double z)
		{
			if (Octaves > 1)
			{
				return Noise.GetOctaveNoise(x * XScale, y * YScale, z * ZScale, Octaves);
			}
			else
			{
				return Noise.GetNoise(x * XScale, y * YScale, z * ZScale);
			}
		}
	}
}
