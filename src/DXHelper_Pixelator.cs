using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CyvaNex
{
	/// <summary>
	/// Reads the alpha of locked 32-bit bitmap bits and steps along pixel edges, for outline
	/// tracing (DXHelper_GraphicsPath.FromImage).
	/// </summary>
	public static class DXHelper_Pixelator
	{
		/// <summary>
		/// Pixels are addressed by (x,y); vertices are pixel corners, vertex (x,y) being the
		/// top-left corner of pixel (x,y). The bits must stay locked while it is used.
		/// </summary>
		public class Pixelator
		{
			public enum Direction { Up, Right, Down, Left }

			/// <summary>
			/// Steps a walk may take after moving in direction d, in the order tried: right turn, straight
			/// on, left turn (never back).
			/// </summary>
			public static Direction[] TurnsFrom(Direction d) => new[] { (Direction)(((int)d + 1) % 4), d, (Direction)(((int)d + 3) % 4) };

			private readonly Size _Size;
			private readonly IntPtr _Scan0;
			private readonly int _Stride, _BytesPerPixel;

			public Pixelator(Size size, IntPtr scan0, int stride, int bytesPerPixel)
			{
				_Size = size;
				_Scan0 = scan0;
				_Stride = stride;
				_BytesPerPixel = bytesPerPixel;
			}

			/// <summary>Alpha of a pixel (4th byte, BGRA order); 0 outside the image.</summary>
			public byte Alfa(Point p)
			{
				if (p.X < 0 || p.Y < 0 || p.X >= _Size.Width || p.Y >= _Size.Height) return 0;
				return Marshal.ReadByte(_Scan0, p.Y * _Stride + p.X * _BytesPerPixel + 3);
			}

			/// <summary>Next pixel in row order, or null after the last one.</summary>
			public Point? Next(Point p)
			{
				if (p.X + 1 < _Size.Width) return new Point(p.X + 1, p.Y);
				if (p.Y + 1 < _Size.Height) return new Point(0, p.Y + 1);
				return null;
			}

			/// <summary>The vertex one step from p in the given direction.</summary>
			public Point Next(Point p, Direction d)
			{
				switch (d)
				{
					case Direction.Up: return new Point(p.X, p.Y - 1);
					case Direction.Right: return new Point(p.X + 1, p.Y);
					case Direction.Down: return new Point(p.X, p.Y + 1);
					default: return new Point(p.X - 1, p.Y);
				}
			}

			/// <summary>
			/// True when the edge from vertex p in direction d has a non-transparent pixel on its
			/// right-hand side and a transparent one (or none) on its left, so following such edges
			/// walks an outline clockwise.
			/// </summary>
			public bool IsBorder(Point p, Direction d)
			{
				Point right, left;
				switch (d)
				{
					case Direction.Up: right = new Point(p.X, p.Y - 1); left = new Point(p.X - 1, p.Y - 1); break;
					case Direction.Right: right = new Point(p.X, p.Y); left = new Point(p.X, p.Y - 1); break;
					case Direction.Down: right = new Point(p.X - 1, p.Y); left = new Point(p.X, p.Y); break;
					default: right = new Point(p.X - 1, p.Y - 1); left = new Point(p.X - 1, p.Y); break;
				}
				return Alfa(right) != 0 && Alfa(left) == 0;
			}
		}
	}
}
