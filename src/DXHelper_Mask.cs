/*
 * Serves four circular mask bitmaps from the project resources, each fetched on first access and
 * then kept in a static field.
 */
using System.Drawing;
using CyvaNex.Properties;

namespace CyvaNex
{
	public static class DXHelper_Mask
	{
		#region Properties

		private static Bitmap _BMPCircleVerySoft, _BMPCircleSoft, _BMPCircleMedium, _BMPCircleHard;

		/// <summary>
		/// After the first read, each property returns the same cached Bitmap instance.
		/// </summary>
		public static Bitmap BMPCircleVerySoft => _BMPCircleVerySoft ?? (_BMPCircleVerySoft = Resources.MaskCircleVerySoft);
		public static Bitmap BMPCircleSoft => _BMPCircleSoft ?? (_BMPCircleSoft = Resources.MaskCircleSoft);
		public static Bitmap BMPCircleMedium => _BMPCircleMedium ?? (_BMPCircleMedium = Resources.MaskCircleVeryMedium);
		public static Bitmap BMPCircleHard => _BMPCircleHard ?? (_BMPCircleHard = Resources.MaskCircleHard);
		
		#endregion
	}
}
