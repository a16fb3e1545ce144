/*
 * Loads TexturePacker sprite sheets and serves sprite rectangles and animation frames from them.
 * ReparseAtlas writes each .xml through ZipSerializer as a .dxatlas file whenever that file is
 * missing or older than the XML. GetAtlas reads the .dxatlas, uploads the texture from the .dat
 * file beside it to the GPU, and caches the atlas in DicAtlasLoaded under "folder/name", returning
 * that same instance until UnLoadAll disposes the textures and empties the cache. Within an atlas,
 * sprites are keyed by file name without extension, and GetFrames groups names ending in "_number"
 * into frame lists that GetFrame and GetFrameLooped index by a progress factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using CyvaNex.Serialization;

namespace CyvaNex
{
	public class DXAtlas
	{
		/// <summary>
		/// Shared by every lookup; since the cache key in GetAtlas carries no quality suffix,
		/// changing this does not affect atlases already loaded.
		/// </summary>
		public static DXAtlasQualityType Quality = DXAtlasQualityType.HQ;

		/// <summary>
		/// Inserts "_" plus the current quality before the extension, e.g. "hero.dxatlas" becomes
		/// "hero_HQ.dxatlas" when Quality is HQ.
		/// </summary>
		public static string GetFileNameWithQuality(string fileName)
		{
			string newfileName = fileName;

			if(Path.HasExtension(fileName))
			{
				// filename.dxatlas / filename.xml
				newfileName = Path.ChangeExtension(fileName, null) + "_" + DXHelper_Enum.ToString(Quality) + Path.GetExtension(fileName);
			}
			else
			{
				// filename without extension
				newfileName = fileName + "_" + DXHelper_Enum.ToString(Quality) + ".dxatlas";
			}

			// Falls back to the name as given when no quality variant exists on disk; in the
			// no-extension case that returns the bare name without ".dxatlas".
			if(File.Exists(newfileName))
			{
				return newfileName;
			}
			else
			{
				return fileName;
			}
		}

		private Dictionary<string, DXAtlasImageInfo> _ImageInfos = new Dictionary<string, DXAtlasImageInfo>();
		/// <summary>
		/// Caches GetFrames results per requested name, empty lists included, so each prefix is
		/// scanned at most once per atlas.
		/// </summary>
		private Dictionary<string, List<DXAtlasImageInfo>> _FramesPerImage = new Dictionary<string, List<DXAtlasImageInfo>>();

		private HashSet<string> _AllEntities = new HashSet<string>();
		private HashSet<string> _AllImages = new HashSet<string>();

		public string FileName { get; set; }
		public DXImage FullImage { get; set; }

		public HashSet<string> AllEntities { get { return _AllEntities; } }
		public HashSet<string> AllImages { get { return _AllImages; } }

		public static void LoadAllAtlas()
		{
			// Only templates whose entity has a DXComponentAtlasClip trigger a load, and the load
			// goes through that component.
			foreach(DXEntityTemplate template in DXProject.Current.EntityTemplates.Values)
			{
				DXComponentAtlasClip atlas = template.Entity.GetComponent<DXComponentAtlasClip>();
				if(atlas!=null)
				{
					atlas.LoadAtlas();
				}
			}
		}

		public static void ReparseAllAtlas()
		{
			// A project without sprites has no Sprites folder.
			if(!Directory.Exists(DXProject.Current.SpritesFolderName)) return;
			foreach(string file in Directory.GetFiles(DXProject.Current.SpritesFolderName, "*.xml"))
			{
				ReparseAtlas(file);
			}
		}

		public static void ReparseAtlas(string file)
		{
			if(!File.Exists(file)) return;
			string atlasFileName = file.Replace(".xml", ".dxatlas");

			// Rebuild when the binary file is absent or the XML was written after it, for example
			// after the sheet is exported again.
			if(!File.Exists(atlasFileName) || File.GetLastWriteTime(atlasFileName)<File.GetLastWriteTime(file))
			{
				// Parse atlas and make one file
				TextureAtlas atlasImportFormat = GetTextureAtlasFromFile(file);
                ZipSerializer.Write(atlasFileName, atlasImportFormat);
            }
		}

		public static Dictionary<string, DXAtlas> DicAtlasLoaded = new Dictionary<string, DXAtlas>();

		public static char[] NameSeparators = new char[] { '_' };

		/// <summary>
		/// The cache key is the last folder segment plus the bare name, so "Art/Sprites/hero.xml"
		/// gives "Sprites/hero". A name with no folder is looked up in the project's sprites
		/// folder. Returns null when the quality-resolved .dxatlas is missing; nothing is cached
		/// then, so the next call tries again.
		/// </summary>
		public static DXAtlas GetAtlas(string fileName)
		{
			string folder = Path.GetDirectoryName(fileName);
			if(string.IsNullOrWhiteSpace(folder))
			{
				folder = DXProject.Current.SpritesFolderName;
			}
			string filenameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);

			string folderName = folder.Split(Path.DirectorySeparatorChar).Last();
			string atlasName = folderName + "/" + filenameWithoutExtension;

			if(!DicAtlasLoaded.ContainsKey(atlasName))
			{
				fileName = GetFileNameWithQuality(Path.Combine(folder, filenameWithoutExtension + ".dxatlas"));

				ReparseAtlas(fileName);
				fileName = fileName.Replace(".xml", ".dxatlas");
				if(File.Exists(fileName))
				{
					DXAtlas atlas = LoadFromTexturePackerFileXml(fileName);
					atlas.FileName = filenameWithoutExtension;
					atlas.FullImage = DXCompressedTexture.FromFile(fileName.Replace("dxatlas", "dat"));
					atlas.FullImage.LoadInGPU();
					DicAtlasLoaded.Add(atlasName, atlas);
					return atlas;
				}
			}
			else
			{
				return DicAtlasLoaded[atlasName];
			}
			return null;
		}

		/// <summary>
		/// Instances handed out earlier still point at their disposed FullImage after this.
		/// </summary>
		public static void UnLoadAll()
		{
			foreach(DXAtlas atlas in DicAtlasLoaded.Values)
			{
				atlas.UnLoad();
			}
			DicAtlasLoaded.Clear();
		}

		public static TextureAtlas GetTextureAtlasFromFile(string fileName)
		{
			FileStream stream = File.OpenRead(fileName);
			TextureAtlas test = GetTextureAtlasFromFile(stream);
			stream.Close();
			return test;
		}

		public static TextureAtlas GetTextureAtlasFromFile(Stream stream)
		{
			XmlSerializer deserializer = XmlSerializer.FromTypes(new Type[] { typeof(TextureAtlas) })[0];
			return (TextureAtlas)deserializer.Deserialize(stream);
		}
		public static void ConvertFromXMLToDXAtlas(string fileName)
		{
            ZipSerializer.Write(Path.ChangeExtension(fileName, "dxatlas"), GetTextureAtlasFromFile(fileName));
		}

		/// <summary>
		/// Reads the ZipSerializer form written by ReparseAtlas or ConvertFromXMLToDXAtlas, not raw
		/// XML. A repeated sprite name makes Dictionary.Add throw.
		/// </summary>
		private static DXAtlas LoadFromTexturePackerFileXml(string fileName)
		{
            TextureAtlas test = (TextureAtlas)ZipSerializer.Read(fileName, null);

            DXAtlas result = new DXAtlas();

			char[] charSeparators = "0123456789".ToArray();

            foreach(TextureAtlasSprite sprite in test.sprite)
			{
				string name = Path.GetFileNameWithoutExtension(sprite.n);

				DXAtlasImageInfo info = new DXAtlasImageInfo();
				info.ImageArea = new Rectangle(sprite.x, sprite.y, sprite.w, sprite.h);
				info.Offset = new Point(sprite.oX, sprite.oY);
				// An oH of 0 means no original size was given, so the packed size is used instead;
				// otherwise oW x oH is the untrimmed size and oX, oY place the packed rectangle
				// inside it. Example ratios: 40x20 gives X 2.0 and Y 0.5.
				if(sprite.oH == 0)
				{
					info.OriginalArea = new Rectangle(0, 0, sprite.w, sprite.h);
					info.AreaInParent = new Rectangle(sprite.oX, sprite.oY, sprite.w, sprite.h);

					info.OriginalRatioX = sprite.w / (float)(sprite.h);
					info.OriginalRatioY = sprite.h / (float)(sprite.w);
				}
				else
				{
					info.OriginalArea = new Rectangle(0, 0, sprite.oW, sprite.oH);
					info.AreaInParent = new Rectangle(sprite.oX, sprite.oY, sprite.w, sprite.h);

					info.OriginalRatioX = sprite.oW / (float)(sprite.oH);
					info.OriginalRatioY = sprite.oH / (float)(sprite.oW);
				}
				result._ImageInfos.Add(name, info);

				// Update all images and entities info
				string nameEntity = name;
				result._AllImages.Add(nameEntity);

				// The entity name is cut before the first digit and also loses the character
				// before it: "hero_01" gives index 5 and becomes "hero". A name that starts with a
				// digit, or has no digit, stays whole.
				int index = nameEntity.IndexOfAny(charSeparators);
				if(index > 0)
				{
					nameEntity = nameEntity.Substring(0, index - 1);
				}

				if(!result._AllEntities.Contains(nameEntity))
				{
					result._AllEntities.Add(nameEntity);
				}
			}
			return result;
		}

		public DXAtlasImageInfo this[string name]
		{
			get
			{
				return _ImageInfos[name];
			}
		}

		/// <summary>
		/// Frames are the sprite names that start with name, sorted as strings, whose last "_" part
		/// parses as an integer. For "walk", "walk_01" through "walk_12" qualify, while "walk"
		/// alone is skipped. String order puts "walk_10" before "walk_2", so frame numbers need
		/// equal width. If nothing qualifies but some name matched the prefix, the first match in
		/// order becomes a single frame.
		/// </summary>
		public List<DXAtlasImageInfo> GetFrames(string name)
		{
			List<DXAtlasImageInfo> frames = null;
			if(_FramesPerImage.TryGetValue(name, out frames))
			{
				return frames;
			}
			// Checked again under the lock so that two threads missing the cache together add the
			// list only once; a second Dictionary.Add would throw.
			lock(_FramesPerImage)
			{
				if(_FramesPerImage.TryGetValue(name, out frames))
				{
					return frames;
				}
				frames = new List<DXAtlasImageInfo>();
				List<string> allNames = _ImageInfos.Keys.Where(i => i.StartsWith(name)).OrderBy(i => i).ToList();
				foreach(string imageName in allNames)
				{
					string[] split = imageName.Split(NameSeparators, StringSplitOptions.RemoveEmptyEntries);

					if(split.Length == 1)
					{
						// No frame
						continue;
					}

					int frame = -1;
					if(int.TryParse(split[split.Length - 1], out frame))
					{
						frames.Add(_ImageInfos[imageName]);
					}
				}
				if(frames.Count == 0 && allNames.Count >= 1)
				{
					frames.Add(_ImageInfos[allNames[0]]);
				}
				_FramesPerImage.Add(name, frames);
				return frames;
			}
		}

		public DXAtlasImageInfo GetFrame(string name, float factor)
		{
			return GetFrame(GetFrames(name), factor);
		}

		/// <summary>
		/// factor is progress from 0 to 1: with 4 frames, 0.6 gives index 2. Values at or beyond
		/// the ends clamp to the first or last frame, which keeps 1.0 from producing index 4.
		/// </summary>
		public DXAtlasImageInfo GetFrame(List<DXAtlasImageInfo> frames, float factor)
		{
			if(frames.Count == 0) return null;
			if(factor >= 1f) return frames[frames.Count - 1];
			if(factor <= 0f) return frames[0];
			return frames[(int)(frames.Count * factor)];
		}

		public DXAtlasImageInfo GetFrameLooped(string name, float factor)
		{
			List<DXAtlasImageInfo> frames = GetFrames(name);
			if(frames.Count == 0) return null;

			// Keeps only the fractional part and shifts negatives up: 2.3 becomes 0.3, and -1.25
			// becomes 1 - 1.25 + 1 = 0.75.
			if(factor < 0)
			{
				factor = 1f + factor - (int)factor;
			}
			else
			{
				factor = factor - ((int)factor);
			}

			// The modulo maps an exact 1.0, which negative whole numbers such as -1 produce, back
			// to frame 0.
			return frames[(int)(frames.Count * factor) % frames.Count];
		}

		public DXAtlasImageInfo GetFrameLooped(List<DXAtlasImageInfo> frames, float factor)
		{
			if(frames.Count == 0) return null;

			if(factor < 0)
			{
				factor = 1f + factor - (int)factor;
			}
			else
			{
				factor = factor - ((int)factor);
			}

			return frames[(int)(frames.Count * factor) % frames.Count];
		}

		public void SetObjectImageKeepingCenter(DXObject o, System.Drawing.PointF center, DXAtlasImageInfo info)
		{
		}

		public void UnLoad()
		{
			FullImage.Dispose();
		}
	}
}
