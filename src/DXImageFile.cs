/*
 * Loads bitmaps from image files for DXImage and shares one instance per file name through weak
 * references, so images still in use are reused while unused ones can be collected. From looks up
 * DicFileImage and creates and registers a new DXImageFile when there is no entry or its target
 * was collected. OnLoadBitmap reads FileName, falling back to the path built with ExtensionCrypted
 * or to the empty image, then passes the result through quality scaling. Scaling reads the static
 * DXAtlas.Quality each time a bitmap is loaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Drawing;

namespace CyvaNex {

    public class DXImageFile : DXImage {
        public static Dictionary<string, WeakReference> DicFileImage = new Dictionary<string, WeakReference>();

        public const string ExtensionCrypted = ".dxtexture";
        public static DXImageFile From(string fileName) {
            if (string.IsNullOrEmpty(fileName))
                return null;

            DXImageFile image = null;
            WeakReference reference;
            // An entry whose target was collected gives null here, so it is overwritten below
            // rather than removed.
            if (DicFileImage.TryGetValue(fileName, out reference))
                image = reference.Target as DXImageFile;
            if (image == null) {
                image = new DXImageFile(fileName);
                DicFileImage[fileName] = new WeakReference(image);
            }
            return image;
        }


        public static Bitmap GetBitmapFromFile(string path) {
            var cryptedFileName = path.GetFileName(ExtensionCrypted);
            if (!File.Exists(path)) {
                if (File.Exists(cryptedFileName)) {
                    path = cryptedFileName;
                }
            }
            // The whole file is read into memory first, so no file handle stays open while the
            // bitmap lives.
            return (Bitmap)Bitmap.FromStream(new MemoryStream(File.ReadAllBytes(path)));
        }

        public string FileName { get; set; }

        /// <summary>
        /// Resize bitmap based on game quality
        /// </summary>
        public bool ScaleWithGameQuality { get; set; }

        private Bitmap GetBitmapScaledWithGameQuality(Bitmap original) {
            if (!ScaleWithGameQuality)
                return original;
            if (DXAtlas.Quality == DXAtlasQualityType.HQ)
                return original;
            // Images whose larger side is under 100 pixels are never scaled.
            if (original.Size.GetMaxDimension() < 100)
                return original;

            if (DXAtlas.Quality == DXAtlasQualityType.MQ) {
                // Example: at MQ a 400x200 image becomes 200x100, and at LQ it would become
                // 100x50. The original is disposed because only the resized copy is returned.
                Size scaledSize = original.Size.Scale(0.5f);
                var result = original.ResizeImage(scaledSize.Width, scaledSize.Height);
                original.Dispose();
                return result;
            }
            if (DXAtlas.Quality == DXAtlasQualityType.LQ) {
                Size scaledSize = original.Size.Scale(0.25f);

                var result = original.ResizeImage(scaledSize.Width, scaledSize.Height);
                original.Dispose();
                return result;
            }
            return original;
        }
        private ulong _IDProjectImage;
        public ulong IDProjectImage {
            get {
                // Zero means both "not computed" and "not found", so a miss repeats the gallery
                // search on every read.
                if (_IDProjectImage == 0) {
                    var pair = DXProject.Current.ImageGallery.Values.FirstOrDefault(i => i.Image == this);
                    if (pair == null)
                        _IDProjectImage = 0;
                    else
                        _IDProjectImage = pair.ID;
                }

                return _IDProjectImage;
            }
        }
        protected override Bitmap OnLoadBitmap() {
            if (!File.Exists(FileName)) {
                if (DXGame.IsInDesigner) {
                    // In the designer a missing file is written from the empty image and then
                    // loaded like any other file below.
                    DXImage.Empty.GetBitmap().Save(FileName);
                }
                else {
                    var cryptedFileName = FileName.GetFileName(ExtensionCrypted);
                    if (File.Exists(cryptedFileName)) {
                        return GetBitmapScaledWithGameQuality(GetBitmapFromFile(cryptedFileName));
                    }
                    // A new Bitmap is built from the empty image's bitmap, so the result is not
                    // that same object.
                    return new Bitmap(DXImage.Empty.GetBitmap());
                }
            }
            return GetBitmapScaledWithGameQuality(GetBitmapFromFile(FileName));
        }

        public override bool CanRegenerateBitmap {
            get { return true; }
        }
        public DXImageFile() { }
        public DXImageFile(string fileName) {
            this.FileName = fileName;
        }

        public override string UniqueName {
            get {
                // Example: "C:\a\b.png" becomes "C__a_b.png".
                return Path.GetFullPath(FileName).Replace(Path.DirectorySeparatorChar, '_').Replace(':', '_');
            }
        }
        public override DateTime LastWriteTime {
            get {
                if (FileName == null)
                    return DateTime.Now;
                return File.GetLastWriteTime(FileName);
            }
        }


        public override string ToString() {
            return string.Format("{0} {1}", FileName, Size.ToString());
        }

    }

}
