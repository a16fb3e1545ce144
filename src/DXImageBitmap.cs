/*
 * Wraps a Bitmap supplied by the caller. From keeps at most one live image per Bitmap instance
 * through weak references, so wrapping the same Bitmap again gives the same image while it is
 * alive. Dead entries are swept only when a new key is added, and disposing an image removes its
 * own entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
    public class DXImageBitmap : DXImage
    {
        /// <summary>
        /// Keys are strong references to the Bitmaps, so a key stays in the map until it is swept
        /// or removed by OnDispose.
        /// </summary>
        public static Dictionary<Bitmap, WeakReference> DicBitmapImage = new Dictionary<Bitmap, WeakReference>();

        public static DXImageBitmap From(Bitmap bitmap, string name = null)
        {
            if (bitmap == null)
                return null;

            DXImageBitmap img = null;
            if (!DicBitmapImage.ContainsKey(bitmap))
            {
                foreach (var pair in DicBitmapImage.Where(p => !p.Value.IsAlive).ToList())
                    DicBitmapImage.Remove(pair.Key);
                img = new DXImageBitmap(bitmap);
                DicBitmapImage[bitmap] = new WeakReference(img);
            }
            else
            {
                img = DicBitmapImage[bitmap].Target as DXImageBitmap;
                if (img == null)
                {
                    img = new DXImageBitmap(bitmap);
                    DicBitmapImage[bitmap] = new WeakReference(img);
                }
            }

            // Every call overwrites Name, with null when no name is given, even for an image that
            // was already cached.
            img.Name = name;
            return img;
        }

        public string Name { get; set; }

        Bitmap _OriginalBitmap;
        public Bitmap OriginalBitmap
        {
            get { return _OriginalBitmap; }
            set { _OriginalBitmap = value; }
        }

        public DXImageBitmap()
        {
            _OriginalBitmap = null;
        }

        public DXImageBitmap(Bitmap bitmap)
        {
            _OriginalBitmap = bitmap;
            // Sets the size immediately, so Size needs no lazy load.
            this.SetBitmap(_OriginalBitmap);
        }

        public override void OnDispose()
        {
            base.OnDispose();

            // Unloading has already cleared _OriginalBitmap, so the entry is found by its image.
            foreach (var pair in DicBitmapImage.Where(p => p.Value.Target == this).ToList())
                DicBitmapImage.Remove(pair.Key);
            _OriginalBitmap = null;
        }

        public override bool CanRegenerateBitmap => false;

        protected override Bitmap OnLoadBitmap()
        {
            return _OriginalBitmap;
        }

        protected override void OnUnloadBitmap()
        {
            // After this, OnLoadBitmap returns null, so a later LoadBitmap leaves the image with
            // no bitmap and a 0x0 size.
            _OriginalBitmap = null;
        }

        public override string ToString()
        {
            return $"Bitmap: {Name} {Size.ToString()}";
        }
    }
}
