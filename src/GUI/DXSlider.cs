/*
 * An integer slider: a bar with a draggable knob and a label at its right. Value is always clamped
 * to MinValue..MaxValue; a click on the bar jumps to the matching value and a knob drag snaps to
 * multiples of Step. The label takes the string a ValueChanged handler returns, or else TextFormat
 * applied on every render. OnRender lays out label, bar and knob from the current size and value.
 */
using CyvaNex.GUI;
using System;
using System.Drawing;

namespace CyvaNex.GUI
{
	public class DXSlider : DXGUIObjectInteractive
	{
		/// <summary>
		/// Starts at -1; the constructor then sets maxValue through the property.
		/// </summary>
		private int _Value = -1;
		private DXTextObject _OText;
		private DXGUIObject _OBar;
		private DXGUIObject _OSlider;

		public event Func<DXSlider, string> ValueChanged;

		public int Value
		{
			get { return (_Value); }
			set
			{
				// Clamped before the comparison, so writing 150 with MaxValue 100 while already at
				// 100 changes nothing.
				value = DXMath.Limit(MinValue, value, MaxValue);
				if (_Value == value)
					return;
				_Value = value;
				// The handler's return value becomes the label text.
				if (ValueChanged != null)
					_OText.Text = ValueChanged(this);
			}
		}

		public float ValueAsFactor01
		{
			// Example: range 0..100 at value 25 gives 0.25; setting 0.333 gives Math.Round(33.3) =
			// 33.
			get { return (DXMath.Limit(0f, (float)(_Value - MinValue) / (float)(MaxValue - MinValue), 1f)); }
			set { Value = (int)Math.Round(value * (MaxValue - MinValue) + MinValue); }
		}

		public int Step { get; set; } = 1;
		public bool ShowText { get; set; }
		public int MinValue { get; set; }
		public int MaxValue { get; set; }
		public string TextFormat { get; set; }
		public float BarHeight { get; set; }
		public float TextWidth { get; set; }
		public SizeF SliderSize { get; set; }
		public DXTextObject OText
		{
			get { return (_OText); }
		}
		public DXGUIObject OBar
		{
			get { return (_OBar); }
		}

		public DXGUIObject OSlider
		{
			get { return (_OSlider); }
		}

		public DXSlider(int minValue = 0, int maxValue = 100)
		{
			MinValue = minValue;
			MaxValue = maxValue;
			TextFormat = "{0} %";
			BarHeight = 2 * DXScene.ScreenVirtualUnit;
			TextWidth = 40 * DXScene.ScreenVirtualUnit;
			SliderSize = new SizeF(8, 16).Scale(DXScene.ScreenVirtualUnit);
			MouseClickInteractionEnabled = true;
			Size = new SizeF(200, 30).Scale(DXScene.ScreenVirtualUnit);

			_OText = new DXTextObject();
			_OText.TextRenderer = DefaultTextRenderer_Plain;
			AddObject(_OText);

			_OBar = new DXGUIObject();
			_OBar.Image = DXImage.FromColor(Color.DarkBlue);
			_OBar.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Outside);
			_OBar.PixelAligned = true;
			AddObject(_OBar);

			_OSlider = new DXGUIObject();
			_OSlider.Image = DXImage.FromColor(Color.RoyalBlue);
			_OSlider.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Outside);
			_OSlider.Z = 10;
			_OSlider.MouseClickInteractionEnabled = true;
			_OSlider.MouseDragEnabled = true;
			_OSlider.MouseDrag += _OSlider_MouseDrag;
			_OSlider.PixelAligned = true;
			AddObject(_OSlider);

			// Set after the children exist because the setter may write _OText.Text.
			Value = maxValue;
		}

		private void _OSlider_MouseDrag(DXObject arg1, Point p1, Point p2)
		{
			if (Enabled == false)
				return;
			PointF P = MousePosition;
			P.X = DXMath.Limit(_OBar.X, P.X, _OBar.Right);
			float DeltaX = P.X - _OBar.X;
			// Despite its name this is pixels per step. Example: bar width 150, Step 5, range
			// 0..100 gives 7.5; a mouse 40 px along the bar gives Math.Round(5.33) = 5 steps, 37.5
			// px, so value Math.Round(100 * 37.5 / 150) = 25.
			float StepPerPixel = _OBar.Width * Step / (MaxValue - MinValue);
			DeltaX = StepPerPixel * (int)Math.Round(DeltaX / StepPerPixel);
			Value = (int)Math.Round(MinValue + (MaxValue - MinValue) * (DeltaX / _OBar.Width));
		}

		protected override bool OnMouseLeftDown()
		{
			if (Enabled == false)
				return false;
			float TextWidthView = Width - TextWidth;
			PointF P = MousePosition;
			// Clicks over the label area at the right are ignored; clicks at or past either bar
			// end snap to MinValue or MaxValue.
			if (P.X > TextWidthView)
				return (false);
			if (P.X <= _OBar.X)
			{
				Value = MinValue; return (false);
			}
			if (P.X >= _OBar.Right)
			{
				Value = MaxValue; return (false);
			}
			// Example: bar at X 4 with width 150 and range 0..100, a click at 79 gives 75 / 150 =
			// 0.5, so value 50.
			Value = (int)Math.Round(MinValue + (MaxValue - MinValue) * ((P.X - _OBar.X) / _OBar.Width));
			return (false);
		}

		protected override void OnRender()
		{
			// Clamped on the field, so a changed MinValue or MaxValue takes effect without raising
			// ValueChanged.
			_Value = DXMath.Limit(MinValue, _Value, MaxValue);
			if (ValueChanged == null)
				_OText.Text = String.Format(TextFormat, _Value);
			_OText.Height = Height;
			_OText.Width = TextWidth;
			_OText.X = Width - TextWidth;
			_OBar.Height = BarHeight;
			// The bar leaves room for the label, a full knob width and a three-unit gap; it starts
			// half a knob in so the knob centred on either end stays inside.
			_OBar.Width = Width - TextWidth - SliderSize.Width - DXScene.ScreenVirtualUnit * 3;
			_OBar.X = SliderSize.Width / 2;
			_OBar.Y = (Height - _OBar.Height) / 2;
			float Right = Width;
			float TextRight = Right - TextWidth;
			_OSlider.Size = SliderSize;
			// Example: bar X 4, width 150, value 25 in 0..100 puts the knob centre at 4 + 37.5 =
			// 41.5.
			_OSlider.CenterX = _OBar.X + (_OBar.Width * (_Value - MinValue) / (MaxValue - MinValue));
		}
	}
}
