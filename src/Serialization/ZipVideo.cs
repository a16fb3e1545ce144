using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaNex.Serialization
{
	/// <summary>
	/// A zip file whose image entries, in ordinal name order, are the frames of a video.
	/// </summary>
	public sealed class ZipVideo : IDisposable
	{
		readonly ZipArchive _Zip;
		readonly ZipArchiveEntry[] _Frames;

		public ZipVideo(string file)
		{
			_Zip = new ZipArchive(File.OpenRead(file));
			_Frames = _Zip.Entries.Where(e => Regex.IsMatch(e.Name, @"\.(png|jpe?g|bmp|gif)$", RegexOptions.IgnoreCase)).OrderBy(e => e.FullName, StringComparer.Ordinal).ToArray();
		}

		public int GetFrameCount()
		{
			return _Frames.Length;
		}

		/// <summary>
		/// Decodes frame n; safe to call from another thread.
		/// </summary>
		public Bitmap GetFrame(int n)
		{
			var ms = new MemoryStream();
			lock (_Zip)
				using (var s = _Frames[n].Open())
					s.CopyTo(ms);
			ms.Position = 0;
			return new Bitmap(ms);
		}

		public void Dispose()
		{
			lock (_Zip)
				_Zip.Dispose();
		}
	}
}
