namespace CyvaNex
{
	/// <summary>
	/// Switches for debug output; all are off by default and only gate extra logging or marks.
	/// </summary>
	public static class DXDebugOptions
	{
		public static bool InputEvents = false;
		public static bool DrawFrames = false;
		public static bool DrawText = false;
		public static bool MarkUnLoadImages = false;
		public static bool LoadSounds = false;
	}
}
