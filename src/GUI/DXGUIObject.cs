namespace CyvaNex.GUI
{
	/// <summary>
	/// Base of the GUI controls: a plain object hit by its whole area, so controls with no image or a
	/// transparent one still get the mouse.
	/// </summary>
	public class DXGUIObject : DXObject
	{
		/// <summary>
		/// Text renderer the controls share when the game gives them none.
		/// </summary>
		public static DXTextRenderer DefaultTextRenderer_Plain = new DXTextRenderer();

		public DXGUIObject()
		{
			PixelVisibilityMode = TPixelVisibilityMode.ObjectArea;
		}
	}

	/// <summary>
	/// A control the player acts on; each control checks Enabled in its own handlers.
	/// </summary>
	public class DXGUIObjectInteractive : DXGUIObject
	{
		public bool Enabled { get; set; } = true;
	}
}
