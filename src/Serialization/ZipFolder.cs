using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CyvaNex.Serialization
{
	/// <summary>
	/// A zip file standing for a folder (sounds): a path under Folder is looked up in the archive and its entry
	/// extracted to the temporary folder, so that it can be opened as a file.
	/// </summary>
	public sealed class ZipFolder
	{
		readonly string _ZipFile;
		// Entry names with '/' separators, whatever their case.
		readonly Dictionary<string, string> _Entries;

		public ZipFolder(string zipFile, string folder)
		{
			_ZipFile = zipFile;
			Folder = folder;
			using (var zip = new ZipArchive(File.OpenRead(zipFile)))
				_Entries = zip.Entries.Where(e => e.Name != "").ToDictionary(e => e.FullName.Replace('\\', '/'), e => e.FullName, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The path prefix this archive stands for.
		/// </summary>
		public string Folder { get; private set; }

		/// <summary>
		/// The disk path of the entry for a path under Folder, trying .ogg, .mp3 and .wav as loose sound files
		/// are tried; null when the archive has none.
		/// </summary>
		public string GetFile(string path)
		{
			var name = path.Substring(Folder.Length).Replace('\\', '/').TrimStart('/');
			var key = new[] { name, Path.ChangeExtension(name, ".ogg"), Path.ChangeExtension(name, ".mp3"), Path.ChangeExtension(name, ".wav") }.FirstOrDefault(_Entries.ContainsKey);
			if (key == null)
				return null;
			var file = Path.Combine(Path.GetTempPath(), "ZipFolder", Path.GetFileNameWithoutExtension(_ZipFile), key);
			lock (_Entries)
				if (!File.Exists(file))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					using (var zip = new ZipArchive(File.OpenRead(_ZipFile)))
					using (var s = zip.GetEntry(_Entries[key]).Open())
					using (var f = File.Create(file))
						s.CopyTo(f);
				}
			return file;
		}
	}
}
