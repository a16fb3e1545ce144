/*
 * Holds an animation whose frames live in a zipped, size-optimized binary file with the "dxanim"
 * extension. A GIF source is split into frames, saved under that extension, and then deleted.
 * Frames are loaded lazily into a Bitmap array from the project's anim folder and dropped by
 * UnLoad. Resizing and quality reduction rewrite the anim file. The first frame is registered with
 * the project's zip image manager under this element's ID, for use as a thumbnail.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing;


namespace CyvaNex
{
    public class DXProjectGIF : DXProjectElement
    {
        public const string EXTENSION_ANIM      = "dxanim";
        public const string EXTENSION_ANIM_MINI = "dxanimlow";
        /// <summary>
        /// Lazily filled frame cache; _FramesLoaded tells Load whether it should already be
        /// present.
        /// </summary>
        Bitmap[] _Frames;
        bool _FramesLoaded;
        string _FileName;

        #region Static
        /// <summary>
        /// Pixel size taken from the source GIF in SetFile and changed by MaxDimension; resizing
        /// scales from it.
        /// </summary>
        System.Drawing.Size _ImageSize = new Size(0, 0);

        public static void SaveGIFToAnimFile(string fileGIF, string fileAnim)
        {
        }
        /// <summary>
        /// Backslashes in the path are swapped for the platform separator. On Mac or Linux each
        /// frame is also converted from 8bpp to 32bpp before being returned.
        /// </summary>
        public static Bitmap[] LoadFramesFromAnimFile(string file)
        {
            var s						    = new Serialization.SharpSerializer(Serialization.BinarySerializationMode.SizeOptimized);
			var zs							= new Serialization.ZipSerializer(s);
			Bitmap[] frames					= (Bitmap[])zs.Deserialize(file.Replace(@"\", System.IO.Path.DirectorySeparatorChar.ToString()));
			if(DXHelper_Environment.IsMAC_LINUX)
			{
				for(int d=0;d<frames.Length;d++)
				{
					frames[d] = DXHelper_Image.ConvertFrom8bppTo32bpp(frames[d], true);
				}
			}
			s.Dispose();
			return frames;
        }

        public static void SaveFramesToAnimFile(Bitmap[] frames, string file)
        {
            var s                           = new Serialization.SharpSerializer(Serialization.BinarySerializationMode.SizeOptimized);
            var zs                          = new Serialization.ZipSerializer(s);
            zs.Serialize(file, frames);
            s.Dispose();
        }

        #endregion

        #region Methods

        
        
        /// <summary>
        /// Rescales every frame from _ImageSize by the factor, compresses each to 8-bit, and
        /// overwrites the file named by _FileName with the result.
        /// </summary>
        public void ReduceQuality(float factor)
        {
            Load();
            _Frames                         = _Frames.Select(f => DXHelper_Image.CompressTo8Bit(DXHelper_Image.FromImage(f, DXHelper_Size.Scale(_ImageSize, factor)), true)).ToArray();
            SaveFramesToAnimFile(_Frames, _FileName);
        }
        
        /// <summary>
        /// Does nothing once the image manager already holds this ID. Otherwise it loads the
        /// frames, stores frame 0, unloads, and calls itself again; that call stops at the first
        /// check if SetImage has registered the key.
        /// </summary>
        public void UpdateImage()
        {
			if(Project.ZipImageManager.AllImageKeys.Contains(this.ID.ToString()))
				return;
            if (!Loaded)
                Load();
            Project.ZipImageManager.SetImage(this.ID.ToString(), _Frames[0]);
            UnLoad();
			UpdateImage();
        }

        /// <summary>
        /// Does nothing when the file is missing or already ends in "dxanim" (compared in
        /// lowercase). Otherwise it writes the frames next to the source with the extension
        /// changed, so "walk.gif" becomes "walk.dxanim". It then registers frame 0, disposes the
        /// bitmaps and deletes the source file.
        /// </summary>
        public void ConvertToDXAnim(string FileName)
        {
            if (!System.IO.File.Exists(FileName))
                return;
            if (FileName.ToLower().EndsWith(DXProjectGIF.EXTENSION_ANIM))
                return;
            string fileAnim = System.IO.Path.ChangeExtension(FileName, DXProjectGIF.EXTENSION_ANIM);

            var image                           = DXHelper_Image.FromFile(FileName);
            var frames                          = DXHelper_Image.ExtractFramesFromGIF(image);
            DXProjectGIF.SaveFramesToAnimFile(frames, fileAnim);

            Project.ZipImageManager.SetImage(ID.ToString(), frames[0]);

            foreach(var f in frames)
                f.Dispose();
            image.Dispose();

            System.IO.File.Delete(FileName);
        }

        public string FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                if (value == _FileName){
                    return;
                }
                _FileName = value;
            }
        }
        /// <summary>
        /// The GIF's size is read before conversion, because ConvertToDXAnim deletes the GIF. Files
        /// not ending in "gif" only set the name.
        /// </summary>
        public void SetFile(string file)
        {
            _FileName                       = file;

            if(_FileName.ToLower().EndsWith("gif"))
            {
                var i                       = new Bitmap(_FileName);
                _ImageSize                  = i.Size;
                i.Dispose();
                ConvertToDXAnim();
            }
        }


        #endregion


        #region Props

        /// <summary>
        /// Valor em pixels do maior valor seja largura ou altura por exemplo: 
        /// uma animação de 250 de largura e 600 de altura o MaxDimension é 600.
        /// </summary>
        [Serialization.ExcludeFromSerialization]
        public int MaxDimension
        {
            get
            {
                return Math.Max(this.ImageSize.Width, this.ImageSize.Height);
            }
            // Can only shrink: values at or above the current maximum are ignored. For example,
            // 250x600 set to 300 gives factor 0.5 and 125x300. Each frame is resized, compressed
            // to 8-bit and replaced, the old bitmap is disposed, and the file is rewritten.
            set
            {
                if(value >= this.MaxDimension)
                    return;
                float factor                = (float)value / this.MaxDimension;
                System.Drawing.Size size    = System.Drawing.Size.Round(DXHelper_Size.Scale(_ImageSize, factor));
                Load();
                for (int i = 0; i < _Frames.Count(); i++)
                {
                    var old                 = _Frames[i];
                    var newImage            = DXHelper_Image.FromImage(_Frames[i], size);
                    newImage                = DXHelper_Image.CompressTo8Bit(newImage as Bitmap, true);

                    _Frames[i]              = newImage;
                    old.Dispose();
                }
                _ImageSize                  = size;
                SaveFramesToAnimFile(_Frames, _FileName);
            }
        }

        public Size ImageSize
        {
            get
            {
                return _ImageSize;
            }
            set
            {
                _ImageSize                  = value;
            }
        }
        public int NFrames
        {
            get
            {
                if (!Loaded)
                    Load();
                return this._Frames.Count();
            }
        }

        public bool Loaded
        {
            get
            {
                return _FramesLoaded;
            }
        }
        public Bitmap Image
        {
            get
            {
                return this.GetFrame(0);
            }
        }
        
        #endregion
        
        #region Load and Unload

        /// <summary>
        /// Returns early when frames are flagged as loaded and the first one can still be read. If
        /// reading it throws (for example on a null array), the cache is cleared and frames are
        /// loaded again.
        /// </summary>
        public void Load()
        {
            if (_FramesLoaded)
            {
                try
                {
                    var width = _Frames[0].Width;
                    return;
                }
                catch { _Frames = null; }
            }

            // The flag is raised before conversion and loading, so it is already set even if they
            // throw.
            _FramesLoaded = true;

            ConvertToDXAnim();
            // Reads from the current project's anim folder, using only the file name part of
            // FileName with the extension forced to "dxanim".
            _Frames = LoadFramesFromAnimFile(
                System.IO.Path.ChangeExtension(
                System.IO.Path.Combine(DXProject.Current.AnimFolder, System.IO.Path.GetFileName(FileName)), EXTENSION_ANIM));
        }
        /// <summary>
        /// Switches FileName to the "dxanim" extension even when no conversion took place.
        /// </summary>
        public void ConvertToDXAnim()
        {
            ConvertToDXAnim(this.FileName);
            this.FileName = System.IO.Path.ChangeExtension(FileName, DXProjectGIF.EXTENSION_ANIM);
        }
        /// <summary>
        /// Clears the cache and the flag, so the next Load reads the file again.
        /// </summary>
        public void UnLoad()
        {
            if (_FramesLoaded)
            {
                this._Frames              = null;
                _FramesLoaded               = false;
            }
        }

        /// <summary>
        /// Loads on demand; an index outside the frame count throws from the array access.
        /// </summary>
        public Bitmap GetFrame(int nFrame)
        {
            Load();
            return _Frames[nFrame];
        }

        #endregion
        
        public override int GetHashCode()
        {
            return (int)this.ID;
        }
        /// <summary>
        /// Rough size at 4 bytes per pixel: three frames of 100x50 give 60000. Reports 0 while
        /// unloaded.
        /// </summary>
        public int MemoryUsed
        {
            get
            {
                int id                          = 0;
                if (_FramesLoaded)
                    id                          = _Frames.SumFast(b => b.Width * b.Height * 4);
                return id;
            }
        }
    }
}
