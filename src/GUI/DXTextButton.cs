/*
 * A button with a child text object whose text and renderer are exposed as properties; each render
 * sizes the text to the button after the base styling.
 */
using System.Drawing;

namespace CyvaNex.GUI
{
	public class DXTextButton : DXButton
	{
		/// <summary>
		/// Read only in the constructor, so changing it affects buttons created afterwards.
		/// </summary>
		public static DXTextRenderer DefaultTextRenderer = DXGUIObject.DefaultTextRenderer_Plain;

		private DXTextObject _OText;
		protected DXTextObject OText
		{
			get { return (_OText); }
		}

		public string Text
		{
			get { return (_OText.Text); }
			set { _OText.Text = value; }
		}

		public DXTextRenderer TextRenderer
		{
			get { return (_OText.TextRenderer); }
			set { _OText.TextRenderer = value; }
		}
		public DXTextButton(string text)
		{
			_OText = new DXTextObject();
			_OText.TextRenderer = DefaultTextRenderer;
			_OText.Text = text;
			AddObject(_OText);
		}
		protected override void OnRender()
		{
			base.OnRender();
			_OText.Size = Size;
		}
	}
}
