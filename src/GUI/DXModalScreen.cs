/*
 * Makes an object modal by giving it a child backdrop that covers a huge area, dims it, takes
 * clicks and answers every key event with true. The object is lifted above earlier modals in Z and
 * pushed on a static stack shared by all modals. RemoveModal takes the backdrop off at frame end,
 * removes the object from the scene and pops the stack.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex.GUI
{
	public class DXModalScreen : DXGUIObject
	{
		private static Stack<DXObject> _ModalObjects = new Stack<DXObject>();

		public static DXModalScreen AddModal(DXObject o, DXObject oParent = null)
		{
			DXModalScreen ModalScreen = new DXModalScreen();
			o.AddObject(ModalScreen);
			ModalScreen.CanBeCliped = false;
			// Each modal sits one Z step above the one before; the third open modal gets
			// int.MaxValue - 998.
			o.Z = int.MaxValue - 1000 + _ModalObjects.Count;
			if (oParent == null)
				DXScene.Current.AddObject(o);
			else
				oParent.AddObject(o);
			_ModalObjects.Push(o);
			return (ModalScreen);
		}

		public static void RemoveModal(DXObject o)
		{
			DXModalScreen ModalScreen = o._Children.OfType<DXModalScreen>().FirstOrDefault();
			if (ModalScreen != null)
				DXGame.Current.InvokeOnFinishFrame(ModalScreen.RemoveFromParent);
			o.RemoveFromScene();
			// Pops the most recently pushed entry; the count check keeps Stack.Pop from throwing
			// on an empty stack.
			if (_ModalObjects.Count > 0)
				_ModalObjects.Pop();
		}

		public static bool IsInModal
		{
			get { return (_ModalObjects.Count > 0); }
		}

		public static DXObject CurrentModalObject
		{
			// A Stack enumerates from its top, so this is the latest modal; First throws when none
			// is open.
			get { return (_ModalObjects.First()); }
		}

		public static void CloseAll()
		{
			// Iterates a copy because RemoveModal pops the stack during the loop.
			foreach (DXObject Modal in _ModalObjects.ToList())
				RemoveModal(Modal);
		}

		public DXModalScreen()
		{
			Image = DXImage.FromColor(Color.FromArgb(192, 0, 0, 0));
			Area = new RectangleF(-1e9f, -1e9f, 2e9f, 2e9f);
			DrawBeforeParent = true;
			PixelVisibilityMode = TPixelVisibilityMode.ObjectArea;
			MouseClickInteractionEnabled = true;
			KeyboardInteractionEnabled = true;
			MouseWheelInteractionEnabled = false;
		}
		protected internal override bool OnKeyDown(DXKeys key)
		{
			return (true);
		}
		protected internal override bool OnKeyUp(DXKeys key)
		{
			return (true);
		}

		protected internal override bool OnKeyPressed(DXKeys key)
		{
			return (true);
		}
	}
}
