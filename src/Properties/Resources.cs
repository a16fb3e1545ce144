using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace CyvaNex.Properties
{
	/// <summary>
	/// The engine's bitmap resources, drawn in code: soft circle masks, softest to hardest. Each
	/// read returns a new bitmap, as generated resource properties do.
	/// </summary>
	internal static class Resources
	{
		internal static Bitmap MaskCircleVerySoft => MaskCircle(0f);
		internal static Bitmap MaskCircleSoft => MaskCircle(0.3f);
		internal static Bitmap MaskCircleVeryMedium => MaskCircle(0.6f);
		internal static Bitmap MaskCircleHard => MaskCircle(0.85f);

		/// <summary>
		/// 128x128 disc, opaque white inside hardness (a fraction of the radius) and fading smoothly
		/// to transparent at the edge. RGB equals alpha, so a mask read by its red channel fades the
		/// same way.
		/// </summary>
		private static Bitmap MaskCircle(float hardness)
		{
			const int size = 128;
			var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
			float r = size / 2f;
			for (int y = 0; y < size; y++)
				for (int x = 0; x < size; x++)
				{
					float d = (float)Math.Sqrt((x + 0.5f - r) * (x + 0.5f - r) + (y + 0.5f - r) * (y + 0.5f - r)) / r;
					float f = d >= 1 ? 0 : d <= hardness ? 1 : (1 - d) / (1 - hardness);
					int v = (int)Math.Round(255 * f * f * (3 - 2 * f));
					bmp.SetPixel(x, y, Color.FromArgb(v, v, v, v));
				}
			return bmp;
		}
	}
}
