/*
 * Project image backed by a PNG file under the images folder, in a subfolder named after its
 * category. Renaming the image or moving it to another category moves the file to its generated
 * path. In deployment mode with atlas packing on, drawing uses the category's atlas image and this
 * image's region within it. Bitmap recovers from a misplaced file by finding it in another
 * category folder and adopting that category.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;

namespace CyvaNex
{
	public class DXProjectImage : DXProjectElement
	{
		

		/// <summary>
		/// Assigned by DXProjectCategory.LoadAtlas; read only when atlas mode applies.
		/// </summary>
		internal DXAtlas _Atlas;
		public Size Size
		{
			get
			{
				// Always the image's own file size, even when drawing comes from the atlas.
				return this._Image.Size;
			}
		}
        [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
		
        public DXImage Image
		{
			get
			{
				if (DXProject.DeploymentMode && Category != null && Category.OptimizeImagesInAtlas)
				{
					return this._Atlas.FullImage;
				}
				return this._Image;
			}
			set
			{
				// Only DXImageFile values are accepted; other image types throw on the cast.
				_Image = (DXImageFile)value;
			}
		}
		public Rectangle? ImageArea
		{
			get
			{
				if (DXProject.DeploymentMode && Category != null && Category.OptimizeImagesInAtlas)
				{
					// Looks up this image's rectangle in the atlas by name.
					return new Rectangle?(this._Atlas[Name].ImageArea);
				}
				return null;
			}
		}
		public RectangleF? ImageAreaFactor
		{
			get
			{
				
                if (DXProject.DeploymentMode && Category != null && Category.OptimizeImagesInAtlas)
				{
					return new RectangleF?(this._Atlas[Name].ImageAreaFactor);
				}
				return null;
			}
		}

        

        public override string Name
		{
			get
			{
				return base.Name;
			}
			set
			{
				// The first assignment only stores the name; later renames also move the file.
				if (base.Name == null)
				{
					base.Name = value;
				}
				else
				{
					base.Name = value;
					if (this.GeneratedFileName != this.FileName)
					{
						this.FileName = this.GeneratedFileName;
					}
				}
			}
		}
		public override DXProjectCategory Category
		{
			get
			{
				return base.Category;
			}
			set
			{
				if (base.Category != value)
				{
					DXProjectCategory category = base.Category;
					base.Category = value;
					// Setting the category for the first time, from none, does not move the file.
					if (category != null)
					{
						this.FileName = this.GeneratedFileName;
					}
				}
			}
		}
		public string FileName
		{
			get
			{
				return this._Image.FileName;
			}
			set
			{
				if (this.FileName != value)
				{
					// The first assignment just records the path; later ones unload the bitmap and
					// move the file. The move always targets GeneratedFileName, and each caller in
					// this file passes that same value.
					if (this.FileName == null)
					{
						this._Image.FileName = value;
					}
					else
					{
						this._Image.UnloadBitmap();
						File.Move(this.FileName, this.GeneratedFileName);
						this._Image.FileName = value;
					}
				}
			}
		}
		
		public string GeneratedFileName
		{
			get
			{
                // For example, category "Enemies" and name "bat" give <images
                // folder>/Enemies/bat.png; with no category the subfolder is "Default".
                if (Project != null)
                    return Path.Combine(Project.ImagesFolderName, CategoryName, this.Name + ".png");
                else
                    return Path.Combine("ZXGame_Data", "Images", CategoryName, this.Name + ".png");
			}
		}
		public override void OnCategoryNameChanged()
		{
			this.FileName = this.GeneratedFileName;
		}
		
		private DXImageFile _Image = new DXImageFile();
		
		[CyvaNex.Serialization.ExcludeFromSerialization]
		public Bitmap Bitmap
		{
			get
			{
				try
				{
					// set Image.ScaleWithGameQuality for category
					if (Category?.AutoTrimAtlas == false && (Category?.ScaleImagesWithGameQuality??false))
						this._Image.ScaleWithGameQuality = true;
					else
						this._Image.ScaleWithGameQuality = false;
					return this._Image.GetBitmap();
				}
				catch
				{
                    // Searches every category folder for a PNG whose name matches, to recover a
                    // file that sits outside its expected folder.
                    string fileFromAnywhere = Directory.GetFiles(Project.ImagesFolderName, "*.png", SearchOption.AllDirectories).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Name);
					if (fileFromAnywhere != null)
					{
						string catName = Path.GetFileName(Path.GetDirectoryName(fileFromAnywhere));
						if (catName == "Default")
						{
							if (Category != null)
							{
								this._Image.FileName = fileFromAnywhere;
								Category = null;
								// Retries after the fix; the category now matches the found
								// folder, so a second failure reaches the throw instead of
								// retrying again.
								return Bitmap;
							}
						}
						else
						{
							var cat = Project.Categories.FirstOrDefault(c => c.Name == catName);
							if (cat != null && cat != Category)
							{
								this._Image.FileName = fileFromAnywhere;
								Category = cat;
								return Bitmap;
							}
						}
					}
                    throw new Exception("Image File " + Name + " not found in any category directory.");
				}
			}
			set
			{
				this._Image.UnloadFromGPU();
				this._Image.UnloadBitmap();
				// Saves to the generated path, points the image at it and refreshes transparency
				// data, so a new bitmap always lands in the category folder.
				Directory.CreateDirectory(Path.GetDirectoryName(this.GeneratedFileName));
				value.Save(this.GeneratedFileName);
				this._Image.FileName = this.GeneratedFileName;
				this._Image.UpdateTransparencyData();
				value.Tag = this;
			}
		}
		public void CheckIfFileWasModified()
		{
			if (this._Image.InGPU || this._Image.InMemory)
			{
				// Unloads only when the file on disk is newer than the loaded copy; the next
				// access reloads it.
				if (File.GetLastWriteTime(this.FileName) > this._Image.LoadedInMemoryTime)
				{
					this._Image.UnloadBitmap();
					this._Image.UnloadFromGPU();
				}
			}
		}
		[CyvaNex.Serialization.ExcludeFromSerialization]
		public int MaxDimension
		{
			get
			{
				return Math.Max(this.Size.Width, this.Size.Height);
			}
			set
			{
				if (this.Bitmap != null)
				{
					// Scales so the longer side equals the value, then saves through the Bitmap
					// setter.
					this.Bitmap = DXHelper_Image.FromImage(this.Bitmap, DXHelper_Size.SetMaxDimension(this.Bitmap.Size, value), false);
				}
			}
		}
		
		
		public bool Loaded
		{
			get
			{
				return this._Image.InMemory;
			}
		}
		internal void UnloadImage()
		{
			this._Image.UnloadBitmap();
		}
		internal void CheckTransparencyData()
		{
			if (this.Image is DXImageFile && this.Image.TransparencyData.CreationTime < File.GetLastWriteTime((this.Image as DXImageFile).FileName))
			{
				this.UpdateTransparencyData();
			}
		}
		internal void UpdateTransparencyData()
		{
			if (this.FileName == null)
			{
				// Ensures a path exists before transparency data is read from the file.
				this.FileName = this.GeneratedFileName;
			}	
			this._Image.UpdateTransparencyData();
		}
		public override int GetHashCode()
		{
			// Truncates the 64-bit ID; equality is still by reference.
			return (int)this.ID;
		}
		public void SetImageFor(DXObject o)
		{
			// This checks OptimizeImagesInAtlas, while the Bitmap getter checks AutoTrimAtlas
			// before applying ScaleImagesWithGameQuality.
			if (Category?.OptimizeImagesInAtlas == false && (Category?.ScaleImagesWithGameQuality??false))
				this._Image.ScaleWithGameQuality = true;
			else
				this._Image.ScaleWithGameQuality = false;
			// In atlas mode the object gets the shared atlas image plus this image's region;
			// otherwise it gets the file image and null regions.
			o.Image = this.Image;
			o.ImageArea = this.ImageArea;
			o._State._ImageAreaFactor = this.ImageAreaFactor;
		}
	}
}
