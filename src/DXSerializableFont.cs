using System.Drawing;

namespace CyvaNex
{
	/// <summary>
	/// The serialized form of a Font (DXTextRenderer.InternalFont): family name, size, style and unit.
	/// </summary>
	public class DXSerializableFont
	{
		public string Name { get; set; }
		public float Size { get; set; }
		public FontStyle Style { get; set; }
		public GraphicsUnit Unit { get; set; }

		/// <summary>
		/// Null for a null font.
		/// </summary>
		public static DXSerializableFont FromFont(Font font)
		{
			return font == null ? null : new DXSerializableFont { Name = string.IsNullOrEmpty(font.OriginalFontName) ? font.Name : font.OriginalFontName, Size = font.Size, Style = font.Style, Unit = font.Unit };
		}

		/// <summary>
		/// The font, or DXTextRenderer.DefaultFont when it cannot be created.
		/// </summary>
		public Font ToFont()
		{
			try
			{
				return new Font(Name, Size, Style, Unit);
			}
			catch
			{
				return DXTextRenderer.DefaultFont;
			}
		}
	}
}
