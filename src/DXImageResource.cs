/*
 * Wraps a project gallery image. Pixels are read from the resource's Bitmap, and unloading the
 * bitmap asks the resource to unload its own copy. Outside the designer the bitmap counts as
 * regenerable, so it is freed after upload and read again from the resource when needed.
 */
using System.Drawing;

namespace CyvaNex
{
    public class DXImageResource : DXImage
    {
        DXProjectImage _Resource;

        public ulong IDResource
        {
            get { return _Resource.ID; }
            // Assigning a new ID only swaps the resource that later loads read from. A bitmap or
            // texture that is already loaded stays as it is.
            set
            {
                _Resource = DXProject.Current.ImageGalleryFromID(value);
            }
        }

        public DXProjectImage ProjectImage { get { return _Resource; } }

        public DXImageResource(DXProjectImage projectImage)
        {
            _Resource = projectImage;
            // Sets the size immediately from the resource's bitmap.
            SetBitmap(_Resource.Bitmap);
        }

        protected override Bitmap OnLoadBitmap()
        {
            return _Resource.Bitmap;
        }

        protected override void OnUnloadBitmap()
        {
            _Resource.UnloadImage();
        }

        /// <summary>
        /// In the designer this returns false, which keeps the bitmap after upload unless another
        /// lifetime rule frees it.
        /// </summary>
        public override bool CanRegenerateBitmap
        {
            get
            {
                if (DXProject.IsInDesigner) return false;
                return true;
            }
        }

        public override string ToString()
        {
            return $"{ProjectImage.Name} {Size.ToString()}";
        }
    }
}
