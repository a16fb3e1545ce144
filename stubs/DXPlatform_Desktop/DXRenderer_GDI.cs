using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace CyvaNex
{
	/// <summary>
	/// A plain stand-in for the platform's DirectX renderer, which we don't have: GDI+ draws each
	/// object's image into a frame bitmap with its world matrix, image area, flips, opacity (its
	/// own times its ancestors') and the scissor rectangle, then shows the frame on the control.
	/// Render targets get a Bitmap as NativeData; compressed textures are decoded from their DDS file.
	/// No shaders, blend modes, masks or tiling.
	/// </summary>
	public class DXRenderer_GDI : IDXRenderer
	{
		/// <summary>Control the screen frames are shown on (set by InitRenderer).</summary>
		public Control Control { get; private set; }

		/// <summary>The last frame rendered to the screen.</summary>
		public Bitmap LastFrame { get; private set; }

		Bitmap _Frame;
		Graphics _Graphics;
		Point _ScissorOffset;
		Rectangle _ViewArea;

		public Size MaxTextureSize => new Size(16384, 16384);

		/// <summary>Not known: the textures are bitmaps in the process memory.</summary>
		public long AvailableTextureMemory => 0;

		public bool Enabled { get; private set; }

		public void InitRenderer(object control)
		{
			if (control is Control c)
				Control = c;
			Enabled = true;
		}

		public void FinishRenderer()
		{
			Enabled = false;
		}

		/// <summary>
		/// The scene is drawn in render-area pixels: on the screen they start at the render area's
		/// offset; a target texture gets the render area scaled to its size. Nothing is drawn
		/// outside the render area.
		/// </summary>
		public void StartScene(DXScene scene, Color backColor, DXImageNativeTexture target)
		{
			var renderArea = DXScreenParameters.Current.RenderArea;
			var size = target == null ? DXScreenParameters.Current.Bounds.Size : target.Size;
			_Frame = target == null ? LastFrame : target.NativeData as Bitmap;
			if (_Frame == null || _Frame.Size != size)
				_Frame = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppPArgb);
			if (target == null)
				LastFrame = _Frame;
			else
				target.NativeData = _Frame;

			_Graphics = Graphics.FromImage(_Frame);
			_Graphics.PixelOffsetMode = PixelOffsetMode.Half;
			_Graphics.Clear(backColor);
			if (target == null)
				_Graphics.TranslateTransform(DXScreenParameters.Current.RenderOffset.X, DXScreenParameters.Current.RenderOffset.Y);
			else if (!renderArea.IsEmpty)
				_Graphics.ScaleTransform(size.Width / (float)renderArea.Width, size.Height / (float)renderArea.Height);
			_ScissorOffset = renderArea.Location;
			_ViewArea = new Rectangle(Point.Empty, renderArea.IsEmpty ? size : renderArea.Size);
			SetScissorRect(null);
		}

		public void FinishScene()
		{
			_Graphics.Dispose();
			_Graphics = null;
			if (_Frame == LastFrame && Control != null && Control.IsHandleCreated)
			{
				using (var g = Control.CreateGraphics())
					g.DrawImage(LastFrame, 0, 0, LastFrame.Width, LastFrame.Height);
			}
		}

		public void ScreenParametersChanged()
		{
		}

		public void DrawObject(DXObject o)
		{
			var bitmap = o.Image?.GPUTexture as Bitmap;
			if (bitmap == null || _Graphics == null)
				return;

			// Part of the object the image covers, in object units, then mapped to pixels.
			var part = new RectangleF(0, 0, o.Width, o.Height);
			if (o.ImageAreaFactor.HasValue)
			{
				var f = o.ImageAreaFactor.Value;
				part = new RectangleF(f.X * o.Width, f.Y * o.Height, f.Width * o.Width, f.Height * o.Height);
			}
			float left = o.FlipX ? part.Right : part.Left, right = o.FlipX ? part.Left : part.Right;
			float top = o.FlipY ? part.Bottom : part.Top, bottom = o.FlipY ? part.Top : part.Bottom;
			var points = new[] { new PointF(left, top), new PointF(right, top), new PointF(left, bottom) };
			DXMatrix3.M3_TransformPoints(o.WorldMatrix, points);
			// libgdiplus aborts the process on a flat or non-finite parallelogram, which shows nothing anyway.
			var cross = (points[1].X - points[0].X) * (points[2].Y - points[0].Y) - (points[1].Y - points[0].Y) * (points[2].X - points[0].X);
			if (!(Math.Abs(cross) >= 0.01f) || float.IsInfinity(cross))
				return;

			// ImageArea is in the image's pixels; the texture may have been shrunk to fit.
			var source = new RectangleF(0, 0, bitmap.Width, bitmap.Height);
			if (o.ImageArea.HasValue && o.Image.Width > 0 && o.Image.Height > 0)
			{
				var a = o.ImageArea.Value;
				float sx = bitmap.Width / (float)o.Image.Width, sy = bitmap.Height / (float)o.Image.Height;
				source = new RectangleF(a.X * sx, a.Y * sy, a.Width * sx, a.Height * sy);
			}

			float opacity = o.Opacity;
			for (var p = o; p.InheritImageAttributes && p.Parent != null; p = p.Parent)
				opacity *= p.Parent.Opacity;

			// A one-pixel image is a colour: filled, since libgdiplus fades a stretched bitmap's edges.
			if (bitmap.Width == 1 && bitmap.Height == 1)
			{
				var c = bitmap.GetPixel(0, 0);
				var corner = new PointF(points[1].X + points[2].X - points[0].X, points[1].Y + points[2].Y - points[0].Y);
				using (var brush = new SolidBrush(Color.FromArgb((int)(c.A * Math.Max(0, Math.Min(1, opacity))), c)))
					_Graphics.FillPolygon(brush, new[] { points[0], points[1], corner, points[2] });
				return;
			}

			using (var attributes = new ImageAttributes())
			{
				// Not for a part of the image: libgdiplus then tiles it far past the destination.
				attributes.SetWrapMode(o.ImageArea.HasValue ? WrapMode.Clamp : WrapMode.TileFlipXY);
				if (opacity < 1)
					attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Max(0, opacity) });
				_Graphics.InterpolationMode = o.ImageFilter == DXObject.TImageFilter.Point ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
				// libgdiplus draws a bitmap at these points without the world transform: they are
				// mapped here and drawn untransformed; the clip stays where it was set.
				using (var m = _Graphics.Transform)
					m.TransformPoints(points);
				var state = _Graphics.Save();
				_Graphics.ResetTransform();
				_Graphics.DrawImage(bitmap, points, source, GraphicsUnit.Pixel, attributes);
				_Graphics.Restore(state);
			}
		}

		/// <summary>
		/// The scissor rectangle arrives in window pixels (render area offset added); it is cut to
		/// the render area, which is the clip when there is none.
		/// </summary>
		public void SetScissorRect(Rectangle? rect)
		{
			if (_Graphics == null)
				return;
			_Graphics.SetClip(_ViewArea);
			if (rect != null)
				_Graphics.IntersectClip(new Rectangle(rect.Value.X - _ScissorOffset.X, rect.Value.Y - _ScissorOffset.Y, rect.Value.Width, rect.Value.Height));
		}

		/// <summary>The returned texture is a copy: the image may drop its bitmap after upload.</summary>
		public object LoadImage(DXImage image)
		{
			if (image is DXCompressedTexture compressed)
				return ReadDDS(compressed.FileName);
			var bitmap = image.GetBitmap();
			if (bitmap == null)
				return null;
			return new Bitmap(bitmap) { Tag = this };
		}

		/// <summary>A DDS file of DXT1, DXT3 or DXT5 blocks (as DXHelper_Image.CompressTexture writes) as a 32bpp ARGB bitmap.</summary>
		Bitmap ReadDDS(string fileName)
		{
			var dat = File.ReadAllBytes(fileName);
			int h = BitConverter.ToInt32(dat, 12), w = BitConverter.ToInt32(dat, 16), bw = (w + 3) / 4;
			var type = Encoding.ASCII.GetString(dat, 84, 4);
			int size = type == "DXT1" ? 8 : 16;
			var px = new int[w * h];
			var colors = new int[4];
			for (int b = 0; b < bw * ((h + 3) / 4); b++)
			{
				int o = 128 + b * size, c = o + size - 8;
				int c0 = BitConverter.ToUInt16(dat, c), c1 = BitConverter.ToUInt16(dat, c + 2);
				bool four = c0 > c1 || type != "DXT1";
				colors[0] = From565(c0);
				colors[1] = From565(c1);
				colors[2] = four ? Mix(colors[0], colors[1], 1, 3) : Mix(colors[0], colors[1], 1, 2);
				colors[3] = four ? Mix(colors[0], colors[1], 2, 3) : 0;
				uint bits = BitConverter.ToUInt32(dat, c + 4);
				int a0 = dat[o], a1 = dat[o + 1];
				ulong alphaBits = BitConverter.ToUInt64(dat, o) >> 16;
				for (int i = 0; i < 16; i++)
				{
					int x = b % bw * 4 + i % 4, y = b / bw * 4 + i / 4, k = (int)(bits >> 2 * i & 3), j = (int)(alphaBits >> 3 * i & 7);
					if (x >= w || y >= h)
						continue;
					int a = type == "DXT3" ? (dat[o + i / 2] >> i % 2 * 4 & 15) * 17
						: type != "DXT5" ? (four || k < 3 ? 255 : 0)
						: j < 2 ? (j == 0 ? a0 : a1)
						: a0 > a1 ? ((8 - j) * a0 + (j - 1) * a1) / 7
						: j > 5 ? (j == 6 ? 0 : 255) : ((6 - j) * a0 + (j - 1) * a1) / 5;
					px[y * w + x] = a << 24 | colors[k];
				}
			}
			var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb) { Tag = this };
			var d = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			for (int y = 0; y < h; y++)
				Marshal.Copy(px, y * w, d.Scan0 + y * d.Stride, w);
			bitmap.UnlockBits(d);
			return bitmap;
		}

		static int From565(int c) => (c >> 11) * 255 / 31 << 16 | (c >> 5 & 63) * 255 / 63 << 8 | (c & 31) * 255 / 31;

		/// <summary>n/d of the way from RGB p to RGB q, per channel.</summary>
		static int Mix(int p, int q, int n, int d)
		{
			int r = 0;
			for (int s = 0; s < 24; s += 8)
				r |= ((p >> s & 255) * (d - n) + (q >> s & 255) * n) / d << s;
			return r;
		}

		/// <summary>Only textures made by LoadImage are disposed; render targets stay with their image.</summary>
		public void UnloadImage(object texture)
		{
			if (texture is Bitmap b && b.Tag == this)
				b.Dispose();
		}

		public Bitmap CaptureScreen(Size? size = null)
		{
			return new Bitmap(LastFrame, size ?? LastFrame.Size);
		}

		public Bitmap BitmapFromTexture(DXImage image)
		{
			var bitmap = (image as DXImageNativeTexture)?.NativeData as Bitmap ?? image.GPUTexture as Bitmap ?? image.GetBitmap();
			return new Bitmap(bitmap);
		}

		public List<DXDisplayMode> GetDisplayModes(int nMonitor)
		{
			return new List<DXDisplayMode> { GetScreenDisplayMode(nMonitor) };
		}

		public DXDisplayMode GetScreenDisplayMode(int nMonitor)
		{
			return DXDisplayMode.DesktopDisplayMode;
		}

		public string GetGPUsInfo()
		{
			return "GDI+ stand-in renderer";
		}

		public Size SelectResolution(Size size)
		{
			return size;
		}
	}
}
