/*
 * Base class for every image the engine draws. Each image can hold two copies: a System.Drawing
 * Bitmap in memory and a renderer texture in GPUTexture. BitmapLife and GPULife decide when each
 * copy is released. Subclasses supply the pixels through OnLoadBitmap, and say whether a lost
 * bitmap can be rebuilt (CanRegenerateBitmap) or whether there is a bitmap at all (HasBitmap).
 * Every instance is added to a static weak-reference list guarded by Sync. Each frame, StartFrame
 * clears IsUsedInGPU on all images and LoadInGPU sets it again. FinishFrame then unloads
 * DiscardWhenNotUsed images that were not marked, and prunes collected or disposed entries.
 * Transparency data is built lazily and answers IsOpaque hit tests.
 */
using CyvaNex.Serialization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace CyvaNex
{
    public abstract class DXImage : IDisposable
    {
        /// <summary>
        /// Fixed at construction and returned by GetHashCode. Equals is not overridden, so equality
        /// stays reference identity and only the hash needs to be stable.
        /// </summary>
        internal int _HashCode;
        /// <summary>
        /// Set by Dispose. The entry is removed from _Instances at the next FinishFrame, not at
        /// once.
        /// </summary>
        bool _RemoveFromInstances;

        public enum TBitmapLife
        {
            KeepAlways,                 // use on manipulation images (update each frame)
            DisposeWhenUnloadFromGPU,   // use when the image is going to be used for long time in GPU
            DisposeWhenUpLoadInGPU      // used in textures used for loading in GPU, but that always going to be there ( use on everything )
        }

        public enum TGPULife
        {
            KeepAlways,                 // use when always going to be used. When loaded, never unloaded (use on icons)
            DiscardWhenNotUsed,            // use when you are sure that going to used every frame (use on BG images)
            OnlyDiscardIfNeeded         // use when you don't know when is going to be drawn and you want to optimize if needed
        }
        
        /// <summary>
        /// Defaults: the texture is released only if needed, and the bitmap is kept. The instance
        /// is registered under Sync because FinishFrame and DisposeAll change the list under the
        /// same lock.
        /// </summary>
        public DXImage()
        {
            GPULife = TGPULife.OnlyDiscardIfNeeded;
            BitmapLife = TBitmapLife.KeepAlways;
            lock (Sync)
            {
                _HashCode = (int)DXGuid.New();
                _Instances.Add(new WeakReference(this));
            }
            System.Threading.Interlocked.Increment(ref NInstancesInMemory);
        }

        /// <summary>
        /// Dispose does not suppress finalization, so an image disposed explicitly still runs this
        /// when it is collected.
        /// </summary>
        ~DXImage()
        {
            System.Threading.Interlocked.Decrement(ref NInstancesInMemory);
            Dispose();
        }

        /// <summary>
        /// Guards _Instances. ClearGPU takes Sync before DXGame.SyncDrawing, so other code that
        /// needs both locks should take them in the same order.
        /// </summary>
        static object Sync = new object();

        public static int NInstancesInMemory = 0;


        static List<WeakReference> _Instances = new List<WeakReference>();

        // FromColor
        public static implicit operator DXImage(Color color)
        {
            return FromColor(color);
        }

        public static DXImage FromColor(Color color)
        {
            return DXImageColor.GetImageColor(color);
        }

        // FromFile
        public static implicit operator DXImage(string file)
        {
            return FromFile(file);
        }

        public static DXImage FromFile(string fileName)
        {
            return DXImageFile.From(fileName);
        }

        public static DXImage FromFunction(Func<Bitmap> generateBitmapFunc)
        {
            return new DXImageDynamic(generateBitmapFunc);
        }

        /// <summary>
        /// A shared 1x1 bitmap image, created once when the type is initialized.
        /// </summary>
        public static DXImage Empty = DXImageBitmap.From(new Bitmap(1, 1), "EMPTY");

        /// <summary>
        /// Not locked and lazily evaluated. Collected entries come back as null, so callers filter
        /// them, as the byte totals below do inside Sync.
        /// </summary>
        public static IEnumerable<DXImage> Instances { get { return _Instances.Select(w => (DXImage)w.Target); } }

        public static int TotalInstancesInGPU
        {
            get
            {
                lock (Sync)
                {
                    return _Instances.Where(i => i != null && i.Target != null && ((i.Target as DXImage).InGPU)).Count();
                }
            }
        }

        public static int TotalInstances
        {
            get
            {
                lock (Sync)
                {
                    return _Instances.Count;
                }
            }
        }

        /// <summary>
        /// Start of the per-frame usage scan. Anything LoadInGPU does not mark before FinishFrame
        /// counts as unused in this frame.
        /// </summary>
        internal static void StartFrame()
        {
            lock (Sync)
            {
                foreach (var _wr in _Instances)
                {
                    if (_wr != null && _wr.Target != null)
                    {
                        DXImage im = _wr.Target as DXImage;
                        if (im != null)
                            im.IsUsedInGPU = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only DiscardWhenNotUsed images lose their texture here. The other GPU lifetimes are left
        /// as they are. The list is also pruned here of null references, collected targets and
        /// images flagged by Dispose.
        /// </summary>
        internal static void FinishFrame()
        {
            lock (Sync)
            {
                foreach (var _wr in _Instances)
                {
                    if (_wr.Target != null)
                    {
                        DXImage im = _wr.Target as DXImage;
                        if (im != null)
                        {

                            if (im.GPULife == DXImage.TGPULife.DiscardWhenNotUsed && !im.IsUsedInGPU)
                            {
                                im.UnloadFromGPU();
                            }
                        }
                    }
                }
                _Instances.RemoveAll(i => i == null || i.Target == null || !(i.Target is DXImage) || (i.Target as DXImage)._RemoveFromInstances);
            }
        }

        /// <summary>
        /// Drops every live texture but keeps the images and their list entries. The next LoadInGPU
        /// uploads again.
        /// </summary>
        public static void ClearGPU()
        {
            lock (Sync)
            {
                lock (DXGame.SyncDrawing)
                {
                    foreach (var _w in _Instances)
                    {
                        if (_w.Target != null)
                        {
                            (_w.Target as DXImage)?.UnloadFromGPU();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The list is replaced before the images are disposed, so the caller starts with an empty
        /// registry. Images created afterwards go into the new list.
        /// </summary>
        public static void DisposeAll()
        {
            lock (Sync)
            {
                var ws = _Instances;
                _Instances = new List<WeakReference>();

                foreach (var _w in ws)
                {
                    if (_w.Target != null)
                    {
                        (_w.Target as DXImage).Dispose();
                    }
                }

                ws.Clear();
            }
        }

        /// <summary>
        /// The texture is released before the bitmap because UnloadFromGPU may already unload the
        /// bitmap under DisposeWhenUnloadFromGPU. In the designer the bitmap is not disposed; only
        /// the reference is dropped.
        /// </summary>
        public void Dispose()
        {
            if (InGPU)
            {
                UnloadFromGPU();
            }

            if (!DXGame.IsInDesigner && InMemory)
            {
                UnloadBitmap();
            }

            _Bitmap = null;
            _RemoveFromInstances = true;

            OnDispose();
        }

        public virtual void OnDispose()
        {
        }

        public override int GetHashCode()
        {
            return _HashCode;
        }

        /// <summary>
        /// Both totals evaluate Instances inside Sync, so the list cannot change while it is read.
        /// </summary>
        static internal ulong TotalBytesInGPU { get { lock (Sync) { return Instances.Where(i => i != null && i.InGPU).SumFast(i => i.SizeInBytesInGPU); } } }

        static internal ulong TotalBytesInMemory { get { lock (Sync) { return Instances.Where(i => i != null && i.InMemory).SumFast(i => i.SizeInBytes); } } }


        // IMPLICIT
        public static implicit operator DXImage(Bitmap bitmap)
        {
            return DXImageBitmap.From(bitmap);
        }

        Size _Size = new Size(0, 0);
        public Size Size
        {
            get
            {
                // The lazy size check. A 0x0 size with no bitmap triggers a load, and SetBitmap
                // then copies the bitmap's size. Types with HasBitmap false get null back and keep
                // whatever size was assigned to them.
                if (_Size.IsEmpty && _Bitmap == null)
                {
                    // If the width or height is 0, then the image is unloaded.. We need to load it to know the original width and height
                    this.LoadBitmap(false);
                }
                return _Size;
            }
            internal set { _Size = value; }
        }

        public int Width { get { return this.Size.Width; } }
        public int Height { get { return this.Size.Height; } }

        public const int NMipmapsLevel = 16;

        /// <summary>
        /// An estimate: width × height × bits × 2 / 8. The default is 32 bits. To16Bits gives 16
        /// (NMipmapsLevel happens to be 16), and To8BitsAlpha and ToA4L4 give 8. Native textures
        /// ignore the optimization setting and use 32 with mipmaps or 16 without. Compressed
        /// textures use 4. For example, 100×50 at 32 bits gives 100·50·32·2/8 = 40,000 bytes.
        /// </summary>
        public ulong SizeInBytesInGPU
        {
            get
            {
                int bitsPerPixel = 32;

                if (GPUOptimization == DXGPUOptimizationType.To16Bits)
                {
                    bitsPerPixel = NMipmapsLevel;
                }
                else if (GPUOptimization == DXGPUOptimizationType.To8BitsAlpha)
                {
                    bitsPerPixel = 8;
                }

                else if (GPUOptimization == DXGPUOptimizationType.ToA4L4)
                {
                    bitsPerPixel = 8;
                }

                if (this is DXImageNativeTexture)
                {
                    bitsPerPixel = 32;
                    if (!(this as DXImageNativeTexture).EnableMipmaps)
                    {
                        bitsPerPixel = NMipmapsLevel;
                    }
                }

                if (this is DXCompressedTexture)
                {
                    bitsPerPixel = 4;
                }

                return (ulong)(this.Size.Width * this.Size.Height * bitsPerPixel * 2 / 8);
            }
        }

        /// <summary>
        /// Reading this calls GetBitmap, which loads the bitmap if it is not already in memory.
        /// Formats are compared by exact equality and anything unmatched counts as 32 bits, so
        /// 100×50 in Format24bppRgb gives 100·50·24/8 = 15,000 bytes. Images without a bitmap
        /// report 0.
        /// </summary>
        public ulong SizeInBytes
        {
            get
            {
                if (HasBitmap)
                {
                    Bitmap bmp = GetBitmap();
                    int bitsPerPixel = 32;

                    if (bmp.PixelFormat == PixelFormat.Alpha) bitsPerPixel = 8;
                    if (bmp.PixelFormat == PixelFormat.Format8bppIndexed) bitsPerPixel = 8;
                    if (bmp.PixelFormat == PixelFormat.Format24bppRgb) bitsPerPixel = 24;

                    if (bmp.PixelFormat == PixelFormat.Indexed) bitsPerPixel = 8;
                    if (bmp.PixelFormat == PixelFormat.PAlpha) bitsPerPixel = 8;

                    return (ulong)(this.Size.Width * this.Size.Height * bitsPerPixel / 8);
                }
                else
                {
                    return (ulong)0;
                }
            }
        }

        /* Content */
        public int LastTimeAccess { get; set; }

        /// <summary>
        /// A renderer-specific handle, and the only thing InGPU checks. It is not serialized, so a
        /// deserialized image starts with no texture.
        /// </summary>
        [CyvaNex.Serialization.ExcludeFromSerialization]
        public object GPUTexture { get; set; }

        /// <summary>
        /// Setted on rendering. Indicates if this image was rendered in the current game frame
        /// </summary>
        public bool IsUsedInGPU { get; set; }

        public TGPULife GPULife { get; set; }

        /// <summary>
        /// Changing this does not upload the texture again. It only affects later size estimates
        /// and the channel that CreateTransparencyData reads.
        /// </summary>
        DXGPUOptimizationType _GPUOptimization;
        public DXGPUOptimizationType GPUOptimization
        {
            get { return _GPUOptimization; }
            set
            {
                if (_GPUOptimization != value)
                {
                    _GPUOptimization = value;
                }
            }
        }

        public bool InGPU
        {
            get
            {
                return GPUTexture != null;
            }
        }

        /// <summary>
        /// Marks the image as used in this frame and stamps the scene's virtual time on every call,
        /// even when a texture already exists. DXScene.Current must be set.
        /// </summary>
        public void LoadInGPU()
        {
            LastTimeAccess = DXScene.Current._VirtualTimeInt;
            IsUsedInGPU = true;
            if (!InGPU)
            {
                LoadTextureInGPU();
            }
        }
        DXHelper_Image.TransparencyData _TransparencyData;

        /// <summary>
        /// Native textures hand over NativeData and return early, which also skips the transparency
        /// step at the end. A bitmap larger than the renderer's MaxTextureSize is swapped for a
        /// shrunk copy, and _Size is changed with it, because LoadImage reads the pixels through
        /// this image. The originals are put back afterwards and the shrunk copy is disposed.
        /// </summary>
        void LoadTextureInGPU()
        {
            lock (DXGame.SyncDrawing)
            {
                if (this is DXImageNativeTexture)
                {
                    GPUTexture = (this as DXImageNativeTexture).NativeData;
                    return;
                }
                else
                {
                    var renderer = DXPlatform.Current.GetRenderer();
                    if (HasBitmap)
                    {
                        // Ensures _Bitmap is loaded, so the copy kept below is the real bitmap and
                        // not null.
                        var bmp = GetBitmap(); // be sure that bitmap is loaded..

                        if (this.Width > renderer.MaxTextureSize.Width || this.Height > renderer.MaxTextureSize.Height)
                        {
                            var bcopy = _Bitmap;
                            var scopy = _Size;
                            _Bitmap = DXHelper_Image.ResizeBitmapToFitIn(this.GetBitmap(), renderer.MaxTextureSize);
                            _Size = _Bitmap.Size;
                            GPUTexture = DXPlatform.Current.GetRenderer().LoadImage(this);
                            _Bitmap.Dispose();
                            _Bitmap = bcopy;
                            _Size = scopy;
                        }
                        else
                        {
                            GPUTexture = DXPlatform.Current.GetRenderer().LoadImage(this);
                        }
                    }
                    else
                    {
                        GPUTexture = DXPlatform.Current.GetRenderer().LoadImage(this);
                    }
                }
            }

            // Outside the designer, the bitmap is freed after upload when the texture is
            // DiscardWhenNotUsed, the bitmap can be regenerated, or the lifetime is
            // DisposeWhenUpLoadInGPU. Transparency data is built first because building it needs
            // the bitmap. Images without a bitmap only get their transparency data here.
            if (HasBitmap)
            {
                if (!DXGame.IsInDesigner && (GPULife == TGPULife.DiscardWhenNotUsed || CanRegenerateBitmap || BitmapLife == TBitmapLife.DisposeWhenUpLoadInGPU) && _Bitmap != null)
                {
                    if (_TransparencyData == null)
                    {
                        UpdateTransparencyData();
                    }
                    UnloadBitmap();
                }
            }
            else
            {
                if (_TransparencyData == null)
                {
                    UpdateTransparencyData();
                }
            }
        }

        /// <summary>
        /// Works even when no platform or renderer exists: the handle is cleared anyway. Afterwards
        /// the bitmap is freed only under DisposeWhenUnloadFromGPU.
        /// </summary>
        public void UnloadFromGPU()
        {
            if (InGPU)
            {
                lock (DXGame.SyncDrawing)
                {
                    var renderer = DXPlatform.Current?.GetRenderer();
                    if (renderer != null)
                        renderer.UnloadImage(GPUTexture);
                    GPUTexture = null;
                }
            }

            if (HasBitmap && InMemory)
            {
                if (BitmapLife == TBitmapLife.DisposeWhenUnloadFromGPU)
                {
                    UnloadBitmap();
                }
            }
        }

        /* BITMAP */

        public DateTime LoadedInMemoryTime { get; private set; }

        protected Bitmap _Bitmap { get; private set; }

        public TBitmapLife BitmapLife { get; set; }

        // IN MEMORY
        public bool InMemory
        {
            get
            {
                return _Bitmap != null;
            }
        }

        public void SetBitmap(Bitmap bmp, bool reloaded = false)
        {
            if (!HasBitmap) return;
            // A texture built from the old bitmap would be stale, so it is dropped and re-uploaded
            // after the swap; a bitmap reloaded from the image's own source matches it and is kept.
            bool wasInGpu = InGPU && !reloaded;
            if (wasInGpu)
            {
                UnloadFromGPU();
            }

            // A bitmap that was disposed elsewhere makes the Size access throw. The bitmap is then
            // rebuilt through OnLoadBitmap when that is possible, and otherwise left null. A null
            // bitmap sets the size to 0x0, so the Size getter will try to load it later.
            if (_Bitmap != bmp)
            {
                _Bitmap = bmp;
                if (_Bitmap != null)
                {
                    try
                    {
                        _Size = _Bitmap.Size;
                    }
                    catch // disposed resource
                    {
                        _Bitmap = null; // REGENERATE THE BITMAP
                        if (this.CanRegenerateBitmap)
                        {
                            _Bitmap = OnLoadBitmap();
                            try
                            {
                                _Size = _Bitmap.Size;
                            }
                            catch
                            {
                                _Bitmap = null;
                                _Size = new Size(0, 0);
                            }
                        }
                    }
                }
                else
                {
                    _Size = new Size(0, 0);
                }
            }

            // Passing the same bitmap without reloaded still drops the texture and uploads it
            // again. LoadInGPU also marks the image as used in this frame.
            if (wasInGpu)
            {
                LoadInGPU();
            }
        }

        protected abstract Bitmap OnLoadBitmap();

        public abstract bool CanRegenerateBitmap { get; }

        public Bitmap GetBitmap()
        {
            if (!HasBitmap) return null;


            if (_Bitmap == null)
            {
                LoadBitmap();
            }
            return _Bitmap;
        }

        /// <summary>
        /// With force, the current bitmap is unloaded (which runs OnUnloadBitmap), and a normal
        /// load follows. The normal load passes reloaded, so an existing texture is kept.
        /// </summary>
        public Bitmap LoadBitmap(bool force = false)
        {
            if (!HasBitmap) return null;

            if (force)
            {
                if (_Bitmap != null)
                {
                    UnloadBitmap();
                }
                return LoadBitmap();
            }
            if (_Bitmap != null)
            {
                return _Bitmap; // already loaded
            }
            else
            {
                SetBitmap(OnLoadBitmap(), true);
                LoadedInMemoryTime = DateTime.Now; // use this time to check if a bitmap was not loaded before / current version..
            }
            return _Bitmap;
        }

        protected virtual void OnUnloadBitmap()
        {

        }

        /// <summary>
        /// The bitmap is disposed, not just dropped, even when a caller supplied it. The subclass
        /// hook runs even when nothing was loaded.
        /// </summary>
        public void UnloadBitmap()
        {
            if (_Bitmap != null)
            {
                _Bitmap.Dispose();
                _Bitmap = null;
            }

            OnUnloadBitmap();
        }


        /// <summary>
        /// Valid only for images with HasBitmap. It loads the bitmap if needed, and the coordinates
        /// must lie inside it.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            return GetBitmap().GetPixel(x, y);
        }


        /// <summary>
        /// When the bitmap is missing, it is loaded and then passed to SetBitmap without the
        /// reloaded flag. An image that already has a texture therefore has it rebuilt before being
        /// marked as used.
        /// </summary>
        public void PreLoad()
        {
            if (!HasBitmap)
            {
                LoadInGPU();
                return;
            }
            if (_Bitmap == null)
            {
                SetBitmap(LoadBitmap());
            }
            LoadInGPU();
        }

        public void SetTransparencyData(DXHelper_Image.TransparencyData data)
        {
            _TransparencyData = data;
        }

        public void UpdateTransparencyData()
        {
            _TransparencyData = CreateTransparencyData();
        }

        /// <summary>
        /// Reading Width throws on a disposed GDI+ bitmap. With a debugger attached the exception
        /// filter is false, so the exception is not caught.
        /// </summary>
        void CheckIfNativeBitmapIsDisposed()
        {
            if (_Bitmap != null)
            {
                try
                {
                    var x = _Bitmap.Width;
                }
                catch when (!DXGame.IsDebuggerAttached)
                {
                    // The image was dispoded and we don't have the name of the stream to reload..
                    _Bitmap = null;
                }
            }
        }

        /// <summary>
        /// With To8BitsAlpha, transparency is read from the blue channel; otherwise from alpha. A
        /// bitmap type with no loadable bitmap gets Empty, and a type without a bitmap gets Opaque.
        /// </summary>
        protected virtual DXHelper_Image.TransparencyData CreateTransparencyData()
        {
            if (HasBitmap)
            {
                CheckIfNativeBitmapIsDisposed();

                var bitmap = GetBitmap();
                if (bitmap == null)
                    return DXHelper_Image.TransparencyData.Empty;
                return DXHelper_Image.TransparencyData.From(bitmap, GPUOptimization == DXGPUOptimizationType.To8BitsAlpha ? DXRGBChannel.Blue : DXRGBChannel.Alpha);
            }
            else
            {
                return DXHelper_Image.TransparencyData.Opaque;
            }
        }

        public DXHelper_Image.TransparencyData TransparencyData
        {
            get
            {
                if (_TransparencyData == null)
                {
                    UpdateTransparencyData();
                }
                return _TransparencyData;
            }
            set
            {
                _TransparencyData = value;
            }
        }

        public bool IsOpaque(int x, int y)
        {
            return TransparencyData.IsOpaque(x, y);
        }

        /// <summary>
        /// Forces a fresh upload. Under DisposeWhenUnloadFromGPU the bitmap is freed in between and
        /// reloaded when the texture is built.
        /// </summary>
        public void ReLoadInGPU()
        {
            UnloadFromGPU();
            LoadInGPU();
        }

        /// <summary>
        /// Null turns off the mipmap file cache in GetMipmaps.
        /// </summary>
        public virtual string UniqueName { get { return null; } }

        /// <summary>
        /// The default, the current time, is normally later than an existing cache file's write
        /// time, so the mipmap cache is rebuilt on each call unless a subclass overrides this.
        /// </summary>
        public virtual System.DateTime LastWriteTime { get { return System.DateTime.Now; } }

        public static string MipMapsFolder
        {
            get
            {
                string folder = Path.Combine(Path.GetTempPath(), "DXImage");
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);

                }
                return folder;
            }
        }

        /// <summary>
        /// The cache file is named by UniqueName inside MipMapsFolder. It is rebuilt when missing
        /// or older than LastWriteTime, and read back otherwise. Only the cached path puts the full
        /// bitmap at index 0; the uncached path returns the helper's list as it is.
        /// </summary>
        public List<Bitmap> GetMipmaps()
        {
            if (!HasBitmap) return null;
            if (UniqueName == null)
            {
                return DXHelper_Image.CreateMipmaps(this.GetBitmap(), true, NMipmapsLevel);
            }

            List<Bitmap> mipMaps = null;
            string file = Path.Combine(MipMapsFolder, UniqueName);
            if (!File.Exists(file) || File.GetLastWriteTime(file) < LastWriteTime)
            {
                mipMaps = DXHelper_Image.CreateMipmaps(this.GetBitmap(), false, NMipmapsLevel);
                SharpSerializer.SerializeToFile(mipMaps, file);
            }
            else
            {
                mipMaps = (List<Bitmap>)SharpSerializer.DeserializeFromFile(file);
            }
            mipMaps.Insert(0, GetBitmap());
            return mipMaps;
        }

        public virtual bool HasBitmap => true;

        public override string ToString()
        {
            return $"DXImage {Size.ToString()}";
        }
    }
}
