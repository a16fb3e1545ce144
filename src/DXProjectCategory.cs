/*
 * Represents a named group of project images and entity templates that share one image folder and
 * can be packed into texture atlases. Members are found by scanning the project-wide collections
 * of DXProject.Current for elements whose Category is this instance. UpdateAtlas rebuilds the
 * atlas files when the images change, and LoadAtlas reads them back and links each image to the
 * atlas holding it. UpdateSpritesAutoAdded keeps the project's sprite list in step with the
 * entities of the atlases named in SpritesAutoAdded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
	public class DXProjectCategory
	{
		/// <summary>
		/// Same file name that UpdateAtlas checks to decide whether an atlas already exists.
		/// </summary>
		public const string AtlasXMLFileName = "Atlas1_HQ.dxatlas";
		public const string AtlasImageFileName = "Atlas1_HQ.dat";
		private string _Name;
        

        [Editor("System.Windows.Forms.Design.StringCollectionEditor,System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(UITypeEditor))]
        [Description("extra free-form attributes on this thing.")]
        public List<String> SpritesAutoAdded { get { return _SpritesAutoAdded; } set { _SpritesAutoAdded = value; } }
        
        public string Name
		{
			get
			{
				return this._Name;
			}
			set
			{
				// Only a real rename notifies the project; the first assignment, from null, sets
				// the name silently.
				if (this._Name != null && this._Name != value)
				{
					string oldName = this._Name;
					this._Name = value;
					DXProject.Current.OnCategoryNameChanged(oldName, this._Name);
				}
				this._Name = value;
			}
		}
        [ReadOnly(true)]
		public ulong ID
		{
			get;
			set;
		}
        private List<String> _SpritesAutoAdded = new List<string>();

        public bool OptimizeImagesInAtlas { get; set; } = true;
        public bool AutoTrimAtlas { get; set; } = true;
        public DXTextureCompressionType TextureCompressionType { get; set; } = DXTextureCompressionType.DXT3;
        public DXProjectCategory() : this(null)
		{
		}
		public DXProjectCategory(string name)
		{
			// The constructor overrides the initializer, so new categories start with atlas
			// packing off.
			this.ID = DXGuid.New();
			this.Name = name;
			this.OptimizeImagesInAtlas = false;
		}
		public override string ToString()
		{
			return this.Name;
		}
		public string ImageFolder
		{
			get
			{
				if (this.Name == null)
				{
					// A null name is replaced here before the path is built; this counts as a
					// first assignment, so no rename notice is sent.
					this.Name = "New Category";
				}
				return Path.Combine(DXProject.Current.ImagesFolderName, this.Name);
			}
		}
		public IEnumerable<DXProjectImage> Images
		{
			get
			{
				// Matches by reference and is evaluated again on each enumeration, so it reflects
				// the current gallery.
				return DXProject.Current.ImageGallery.Values.Where((DXProjectImage i) => i.Category == this);
			}
		}
		public IEnumerable<DXEntityTemplate> EntityTemplates
		{
			get
			{
				return DXProject.Current.EntityTemplates.Values.Where((DXEntityTemplate i) => i.Category == this);
			}
		}
		public Dictionary<int, DXAtlas> AtlasDic
		{
			get;
			private set;
		}
		public long AtlasCheckSum
		{
			get;
			set;
		}
		public bool ScaleImagesWithGameQuality { get; set; }
		public void LoadAtlas()
		{
            if (!OptimizeImagesInAtlas) return;
			if (Images.Count() == 0)
			{
				return;
			}
			// Replaced on each load, so atlases from an earlier load are dropped.
			this.AtlasDic = new Dictionary<int, DXAtlas>();
			List<DXProjectImage> list = this.Images.ToList<DXProjectImage>();
			foreach (string current in from f in Directory.GetFiles(this.ImageFolder, "*.dxatlas")
			where f.Contains(DXAtlas.Quality.ToString())
			select f)
			{
				string fileName = Path.GetFileName(current);
				int num = 0;
				// Strips the 5-character "Atlas" prefix and the 11-character "_HQ.dxatlas" suffix:
				// "Atlas12_HQ.dxatlas" (length 18) gives Substring(5, 2) = "12". Two files with
				// the same number make Add throw.
				num = int.Parse(fileName.Substring(5, fileName.Length - 16));
				DXAtlas atlas = DXAtlas.GetAtlas(current);
				this.AtlasDic.Add(num, atlas);
				foreach (DXProjectImage current2 in list)
				{
					if (atlas.AllImages.Contains(current2.Name))
					{
						// If an image name appears in more than one atlas, the last atlas read
						// wins.
						current2._Atlas = atlas;
					}
				}
			}
		}
		public long ComputeAtlasCheckSum()
		{
			long num = 0L;
			foreach (DXProjectImage current in this.Images)
			{
				// Order-independent sum of name and file-time hashes; a rename or a file save
				// changes the total, which UpdateAtlas compares with the stored AtlasCheckSum.
				num += (long)(current.Name.ToString().GetHashCode());
				num += (long)(File.GetLastWriteTime(current.FileName).GetHashCode());
			}
			return num;
		}
		public void UpdateAtlas(bool force = false)
		{
			if (this.Images.ToList<DXProjectImage>().Count == 0)
			{
				return;
			}
            if (!OptimizeImagesInAtlas)
            {
                // With packing off, any atlas output left in the folder is deleted.
                foreach (string atlasFile in Directory.GetFiles(ImageFolder, "Atlas*"))
                {
                    File.Delete(atlasFile);
                }
            }
			else
			{
				long num = this.ComputeAtlasCheckSum();
				// Rebuilds when the first atlas is missing, the images changed since the last
				// build, or the caller forces it.
				if (!File.Exists(Path.Combine(this.ImageFolder, "Atlas1_HQ.dxatlas")) || this.AtlasCheckSum != num || force)
				{
					DXTexturePackerApp.CreateAtlas(this.ImageFolder, this.ImageFolder, "Atlas", true, AutoTrimAtlas);
					this.AtlasCheckSum = num;
					foreach (string file in Directory.GetFiles(this.ImageFolder))
					{
						string fileName = Path.GetFileName(file);
						if (fileName.StartsWith("Atlas") && fileName.EndsWith(".png"))
						{
                            // Each generated atlas PNG is compressed with this category's chosen
                            // format.
                            DXHelper_Image.CompressTexture(file, TextureCompressionType.ToString());
						}
					}
				}
			}
		}
		
        
        public void UpdateSpritesAutoAdded()
        {
            var project = DXProject.Current;
            // Names of this category's sprites; any of them missing from an atlas are removed for
            // that atlas below.
            var outdatedForCategory = DXProject.Current.Sprites.Values.Where(c => c.Category == this).Select(s => s.Name).ToHashSet();
            
            foreach (var atlasName in _SpritesAutoAdded)
            {
                DXAtlas a = DXAtlas.GetAtlas(atlasName);
                foreach (var sprite in outdatedForCategory)
                {
                    // A missing atlas (null) makes every listed sprite a removal candidate for
                    // that atlas file.
                    if (a == null || !a.AllEntities.Contains(sprite))
                    {
                        var entry = project.Sprites.Values.FirstOrDefault(s => s.Category == this && s.SpriteName == sprite && s.AtlasFileName == atlasName);
                        if (entry != null)
                            project.Sprites.Remove(entry.ID);
                    }

                }
                
                // Rebuilt from every project sprite, across all categories, so an entity is added
                // only if no sprite anywhere already has its name.
                outdatedForCategory = DXProject.Current.Sprites.Values.Select(s => s.Name).ToHashSet();
                if (a != null)
                    foreach (var spr in a.AllEntities)
                    {
                        
                        if (!outdatedForCategory.Contains(spr))
                        {
                            var entry = new DXProjectSprite();
                            entry.Name = spr;
                            entry.AtlasFileName = atlasName;
                            entry.Category = this;
                            entry.Project = project;
                            entry.SpriteName = spr;
                            project.Sprites.Add(entry.ID, entry);
                        }

                    }
            }
        }
		
		public void SetImagesLife(DXImage.TGPULife gpuLife, DXImage.TBitmapLife bitmapLife)
		{
			foreach (var image in Images)
			{
				// In deployment mode with packing on, Image is the shared atlas image, so this
				// sets the lifetime of that atlas.
				image.Image.GPULife = gpuLife;
				image.Image.BitmapLife = bitmapLife;
			}
		}
        public static void UpdateAllSpritesAutoAdded()
        {
            foreach (var cat in DXProject.Current.Categories)
            {
                cat.UpdateSpritesAutoAdded();
            }
        }
	}
}
