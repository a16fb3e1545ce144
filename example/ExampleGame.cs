using System;
using System.Drawing;
using CyvaNex;

namespace Example
{
	/// <summary>
	/// The shortest game: a blue box that turns orange (and back) when clicked, a smaller box
	/// drawn over it, and a text that counts the clicks.
	/// </summary>
	public class ExampleGame : DXGame
	{
		DXObject _Box;
		DXTextObject _Text;
		int _Clicks;

		protected override void OnLoad()
		{
			// The first object added becomes the scene's root; the others go in it.
			Scene.AddObject(new DXObject("ROOT", DXImage.FromColor(Color.FromArgb(30, 30, 40))) { Area = new RectangleF(0, 0, 640, 480) });
			_Box = new DXObject("BOX", DXImage.FromColor(Color.RoyalBlue)) { Area = new RectangleF(120, 140, 240, 160), Z = 1, MouseClickInteractionEnabled = true };
			_Box.MouseLeftDown += o =>
			{
				_Clicks++;
				o.Image = DXImage.FromColor(_Clicks % 2 == 1 ? Color.Orange : Color.RoyalBlue);
				_Text.Text = "Clicks: " + _Clicks;
			};
			Scene.AddObject(_Box);
			Scene.AddObject(new DXObject("BADGE", DXImage.FromColor(Color.LimeGreen)) { Area = new RectangleF(320, 110, 80, 80), Z = 2 });
			_Text = new DXTextObject { ID = "TEXT", Area = new RectangleF(120, 40, 400, 60), Z = 3 };
			_Text.TextRenderer.Font = new Font("Arial", 28, FontStyle.Bold, GraphicsUnit.Pixel);
			_Text.TextRenderer.ColorText = Color.White;
			_Text.Text = "Click the blue box";
			Scene.AddObject(_Text);
		}

		protected override void OnStartFrame()
		{
		}

		protected override void OnFinishFrame()
		{
		}

		static void Main()
		{
			// DXPlatform.Load resolves its path, and the game writes its .cfg, in the current directory.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			new ExampleGame().Run(DXPlatform.Load("DXPlatform_Desktop.dll"), new DXScreenParameters_Window(new Rectangle(0, 0, 640, 480)));
		}
	}
}
