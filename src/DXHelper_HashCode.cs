using System.IO;

namespace CyvaNex
{
    /// <summary>
    /// 32-bit FNV-1a hashes of strings. Unlike string.GetHashCode they are the same on every run,
    /// runtime and platform, so they can be stored (component IDs, node IDs, file names).
    /// </summary>
    public static class DXHelper_HashCode
    {
        public static int From(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }

        /// <summary>
        /// From without the sign bit, so 0 or more.
        /// </summary>
        public static int FromPositive(string text) { return From(text) & int.MaxValue; }

        /// <summary>
        /// The packaged name of a file: the hash of its name, in hex, with the extension ext, in the
        /// same folder. For example "Images/tree.png" with ".dxtexture" gives
        /// "Images/1A2B3C4D.dxtexture".
        /// </summary>
        public static string GetFileName(this string fileName, string ext)
        {
            return Path.Combine(Path.GetDirectoryName(fileName), ((uint)From(Path.GetFileName(fileName))).ToString("X8") + ext);
        }
    }
}
