using System.IO;
using System.IO.Compression;

namespace CyvaNex.Serialization
{
	/// <summary>
	/// Writes a serialized object as the single entry of a zip file. The static forms use a binary
	/// SharpSerializer (SizeOptimized) unless one is given.
	/// </summary>
	public sealed class ZipSerializer
	{
		const string EntryName = "data";
		readonly SharpSerializer _Serializer;

		public ZipSerializer(SharpSerializer serializer)
		{
			_Serializer = serializer;
		}

		/// <summary>
		/// Overwrites the file, creating its folder when missing.
		/// </summary>
		public void Serialize(string file, object obj)
		{
			var folder = Path.GetDirectoryName(Path.GetFullPath(file));
			Directory.CreateDirectory(folder);
			using (var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
			using (var s = zip.CreateEntry(EntryName).Open())
				_Serializer.Serialize(obj, s);
		}

		public object Deserialize(string file)
		{
			using (var zip = new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read))
			using (var s = zip.GetEntry(EntryName).Open())
				return _Serializer.Deserialize(s);
		}

		public static void Write(string file, object obj)
		{
			new ZipSerializer(new SharpSerializer(BinarySerializationMode.SizeOptimized)).Serialize(file, obj);
		}

		public static object Read(string file, SharpSerializer serializer = null)
		{
			return new ZipSerializer(serializer ?? new SharpSerializer(BinarySerializationMode.SizeOptimized)).Deserialize(file);
		}
	}
}
