/*
 * Loads a texture whose pixels never pass through a System.Drawing bitmap: HasBitmap is false, so
 * the renderer gets the image itself. FromFile keeps one instance per file name through weak
 * references, and builds a new one only when none is alive. Because no bitmap can be loaded, the
 * size and hit-test data both come from a ".trans" file beside the texture file, read once when
 * the instance is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace CyvaNex
{
    public class DXCompressedTexture : DXImage
    {
        /// <summary>
        /// Path of the texture file. The ".trans" path is derived from it, so changing it after
        /// creation does not refresh the stored transparency data or size.
        /// </summary>
        string _FileName;

        /// <summary>
        /// Keyed by the exact file name string, so two spellings of the same path give two
        /// instances. The map is public and static, with no lock around it.
        /// </summary>
        public static Dictionary<string, WeakReference> DicFileImage = new Dictionary<string, WeakReference>();

        /// <summary>
        /// This static method hides DXImage.FromFile rather than overriding it, so calls made
        /// through the base type never reach this cache.
        /// </summary>
        public static DXCompressedTexture FromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            WeakReference weak;
            // The lookup gives null when the key is missing, when the referenced image has been
            // collected, or when the target is not a DXCompressedTexture.
            DXCompressedTexture cached = DicFileImage.TryGetValue(fileName, out weak) ? weak.Target as DXCompressedTexture : null;
            if (cached == null)
            {
                var img = new DXCompressedTexture(fileName);
                DicFileImage[fileName] = new WeakReference(img);

                // Create the transparency image and set img size
                img.UpdateTransparencyData();
                // Required: the Size getter tries LoadBitmap to learn the size, and that returns
                // null for this type. Without this line the size would stay 0x0.
                img.Size = img.TransparencyData.OriginalSize;
                cached = img;
            }

            // If the image was collected, the stale entry is replaced with a newly loaded one.
            return cached;
        }

        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        public override bool HasBitmap => false;

        protected override DXHelper_Image.TransparencyData CreateTransparencyData()
        {
            // For example, "ui/logo.bin" becomes "ui/logo.trans".
            return DXHelper_Image.TransparencyData.FromFile(Path.ChangeExtension(_FileName, ".trans"));
        }

        protected override Bitmap OnLoadBitmap()
        {
            return null;
        }

        public override bool CanRegenerateBitmap => false;

        public DXCompressedTexture()
        {
        }

        public DXCompressedTexture(string name)
        {
            _FileName = name;
        }

        public override string ToString()
        {
            return $"{_FileName} {this.Size.ToString()}";
        }
    }
}
