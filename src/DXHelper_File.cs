using System.IO;

namespace CyvaNex
{
    public static class DXHelper_File
    {
	    public static void WriteAllTextIfDifferent(string file, string text)
        {
			// Skips the write when the content is the same, so the file's timestamp only changes
			// on a real change.
			if (File.Exists(file) && File.ReadAllText(file) == text) return;
			File.WriteAllText(file, text);
        }

        /// <summary>
        /// Copy a file if the destination does not exists, or the source has changed.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destiny"></param>
        /// <returns></returns>
        public static bool CopyIfNewer(string source, string destiny)
        {
			// Copies only when the source is strictly newer; equal timestamps count as up to date.
			if (!File.Exists(destiny) || File.GetLastWriteTime(destiny)<File.GetLastWriteTime(source))
			{
				File.Copy(source, destiny, true);
				return true;
			}
			return false;
        }
    }
}
