using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CyvaNex.Serialization
{
	/// <summary>
	/// A zip archive of PNG images by key (the project's .dxgal preview gallery). Images are encoded as soon
	/// as they are set and kept in memory until Save writes them; the file need not exist before.
	/// </summary>
	public sealed class ZipResourceManager : IDisposable
	{
		const string Extension = ".png";
		readonly string _File;
		readonly HashSet<string> _Saved = new HashSet<string>();
		// Unsaved changes: PNG bytes, or null for a removed key.
		readonly Dictionary<string, byte[]> _Changes = new Dictionary<string, byte[]>();

		public ZipResourceManager(string file)
		{
			_File = file;
			if (File.Exists(file))
				using (var zip = new ZipArchive(File.OpenRead(file)))
					_Saved.UnionWith(zip.Entries.Select(e => Path.GetFileNameWithoutExtension(e.FullName)));
		}

		/// <summary>
		/// Every key, saved or not, less the removed ones.
		/// </summary>
		public IEnumerable<string> AllImageKeys
		{
			get { return _Saved.Where(k => !_Changes.ContainsKey(k)).Concat(_Changes.Where(kv => kv.Value != null).Select(kv => kv.Key)).ToList(); }
		}

		/// <summary>
		/// Encodes the image at once, so the caller may dispose it; null removes the key.
		/// </summary>
		public void SetImage(string key, Bitmap bitmap)
		{
			if (bitmap == null)
			{
				_Changes[key] = null;
				return;
			}
			using (var ms = new MemoryStream())
			{
				bitmap.Save(ms, ImageFormat.Png);
				_Changes[key] = ms.ToArray();
			}
		}

		/// <summary>
		/// Writes the unsaved changes into the archive.
		/// </summary>
		public void Save()
		{
			using (var zip = new ZipArchive(new FileStream(_File, FileMode.OpenOrCreate), ZipArchiveMode.Update))
				foreach (var kv in _Changes)
				{
					zip.GetEntry(kv.Key + Extension)?.Delete();
					if (kv.Value == null)
						continue;
					using (var s = zip.CreateEntry(kv.Key + Extension).Open())
						s.Write(kv.Value, 0, kv.Value.Length);
				}
			var keys = AllImageKeys;
			_Saved.Clear();
			_Saved.UnionWith(keys);
			_Changes.Clear();
		}

		/// <summary>
		/// Drops what is held in memory: changes not saved yet are lost.
		/// </summary>
		public void Clear()
		{
			_Changes.Clear();
		}

		public void Dispose()
		{
			Clear();
		}
	}
}
