using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
    public static class DXHelper_Font
    {
        private sealed class FontMemory
        {
            private readonly List<IntPtr> _blocks = new List<IntPtr>();
            public void Add(IntPtr block) { lock (_blocks) { _blocks.Add(block); } }
            ~FontMemory() { foreach (IntPtr block in _blocks) { Marshal.FreeCoTaskMem(block); } }
        }

        private static readonly ConditionalWeakTable<PrivateFontCollection, FontMemory> _fontMemory =
            new ConditionalWeakTable<PrivateFontCollection, FontMemory>();
        /// <summary>
        /// Create a new font based on the values of the original font, but with a scale factor.
        /// </summary>
        public static Font ScaleFont(Font font, float scale)
        {
            float stFontSize = font.Size * scale;
            // Rounds up to the next whole size. For example, 10 × 1.25 = 12.5 becomes 13, while
            // exact whole numbers stay as they are.
            if (stFontSize > (int)stFontSize) { stFontSize = (int)stFontSize + 1; }

            return new Font(font.FontFamily, stFontSize, font.Style, font.Unit, font.GdiCharSet, font.GdiVerticalFont);
        }

        public static void LoadFontFromMemory(PrivateFontCollection fontCollection, Byte[] bytes)
        {
            MemoryStream oStream = new MemoryStream(bytes);

            // allocate the pointer
            IntPtr _NumberFont = Marshal.AllocCoTaskMem((int)oStream.Length);
            byte[] fontData = new Byte[oStream.Length];

            oStream.Read(fontData, 0, (int)oStream.Length);
            Marshal.Copy(fontData, 0, _NumberFont, (int)oStream.Length);

            fontCollection.AddMemoryFont(_NumberFont, (int)oStream.Length);
            oStream.Close();

            // Kept alive as long as the collection is, since the collection depends on this buffer.
            _fontMemory.GetValue(fontCollection, c => new FontMemory()).Add(_NumberFont);
        }
    }
}
