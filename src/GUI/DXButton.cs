/*
 * A clickable element whose look follows the mouse: entering lights it, a left press marks it
 * pressed, and a left release while still pressed activates it and then clears the press. Every
 * render recomputes saturation, contrast and hue from Enabled, Iluminated and Pressed, so flags
 * changed anywhere show on the next frame. Subclasses hook in through OnActivated, OnIluminated
 * and OnSetStyle.
 */
using System;
using System.Drawing;

namespace CyvaNex.GUI
{
	public class DXButton : DXGUIObjectInteractive
	{
		/// <summary>
		/// Shared defaults: each new button refers to these same image and border instances.
		/// </summary>
		public static DXImage DefaultBackgroundImage = DXImage.FromColor(Color.DarkBlue);
		public static DXShaderEffect_Border DefaultBorder = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Outside);

		public bool ForceIluminated { get; set; }
		public bool Iluminated { get; set; }
		public bool Pressed { get; set; }
		public event Action<DXButton> Activated;

		public DXButton()
		{
			Size = new SizeF(200, 30);
			Image = DefaultBackgroundImage;
			Border = DefaultBorder;
			MouseClickInteractionEnabled = true;
		}

		protected virtual void OnActivated()
		{ }

		/// <summary>
		/// Disabled gives saturation 0 and also clears both flags; lit sets contrast to 1.3;
		/// pressed rotates hue by 180 degrees.
		/// </summary>
		protected virtual void OnSetStyle()
		{
			if (Enabled)
				Saturation = 1;
			else
			{
				Saturation = 0;
				Iluminated = false;
				Pressed = false;
			}
			if (Iluminated)
				Contrast = 1.3f;
			else
				Contrast = 1;
			if (Pressed)
			{
				HueRotation = 180;
			}
			else
			{
				HueRotation = 0;
			}
		}

		protected virtual void OnIluminated()
		{ }

		protected internal override void OnMouseEnter()
		{
			if (Enabled == false)
				return;
			// No hover light while something is being dragged across the button.
			if (DXGame.Current.IsMouseDragging)
			{
				Iluminated = false;
				return;
			}
			// OnIluminated runs only on the change into the lit state.
			if (Iluminated == false)
			{
				Iluminated = true;
				OnIluminated();
			}
		}

		protected internal override void OnMouseLeave()
		{
			if (Enabled == false)
				return;
			Iluminated = false;
			Pressed = false;
		}

		protected override bool OnMouseLeftDown()
		{
			if (Enabled == false)
				return false;
			Pressed = true;
			return false;
		}

		protected override bool OnMouseLeftUp()
		{
			if (Enabled == false)
				return false;
			// Activation needs a press that started on this button; leaving it clears Pressed, so
			// releasing elsewhere does nothing.
			if (Pressed)
				Activate();
			Pressed = false;
			return false;
		}

		public void Activate()
		{
			OnActivated();
			if (Activated != null)
				Activated(this);
		}

		protected override void OnRender()
		{
			// Reapplied each frame because a mouse leave clears Iluminated.
			if (ForceIluminated)
				Iluminated = true;
			OnSetStyle();
		}
	}
}
