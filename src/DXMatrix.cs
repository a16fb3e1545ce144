using System;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
	/// <summary>
	/// 3x3 matrix array, improved matrix algebra functions
	/// x = a1
	/// y = a2
	/// w = b1
	/// h = b2
	/// Contains c1,c2 (x,y) displacement elements
	/// It's the internal storage format for our Matrix Class
	/// </summary>
	public static class DXMatrix
	{
		public const float SQRT_2 = 1.41421366f;

		public const float SQRT_3 = 1.7320508f;

		public const float RWGT = 0.3086f;

		public const float GWGT = 0.6094f;

		public const float BWGT = 0.082f;

		public const float RadiansPerDegree = (float)(Math.PI / 180); // 0.017453292f

		public enum MatrixOrder
		{
			Prepend,
			Append
		}

		#region Properties
		/// <summary>
		/// A new array is returned on every get, so the caller may modify it freely.
		/// </summary>
		public static float[] M3_Identity { get { return new[] { 1f, 0f, 0f, 1f, 0f, 0f }; } }
		public static float[] M3_Random { get { return new[]
			{
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble()
			}; } }

		/// <summary>
		/// Layout is [A1, A2, B1, B2, C1, C2]. A point maps as x' = x*A1 + y*B1 + C1 and y' = x*A2
		/// + y*B2 + C2. The lowercase names index the same slots.
		/// </summary>
		public const int A1 = 0;
		public const int A2 = 1;
		public const int B1 = 2;
		public const int B2 = 3;
		public const int C1 = 4;
		public const int C2 = 5;

		public const int a1 = 0;
		public const int a2 = 1;
		public const int b1 = 2;
		public const int b2 = 3;
		public const int c1 = 4;
		public const int c2 = 5;
		#endregion

		#region Matrix math

		/// <summary>
		/// Sets the specified matrix m to the identity transform
		/// </summary>
		/// <param name="m"></param>
		public static void M3_Reset(float[] m)
		{
			m[0] = 1f;
			m[1] = 0f;
			m[2] = 0f;
			m[3] = 1f;
			m[4] = 0f;
			m[5] = 0f;
		}

		/// <summary>
		/// Determines whether the specified matrix is the identity transform
		/// </summary>
		/// <param name="m">The matrix</param>
		/// <returns>true if the m matrix is the identity transform; otherwise, false</returns>
		public static bool M3_IsIdentity(float[] m) { return m[0] == 1f && m[1] == 0f && m[2] == 0f && m[3] == 1f && m[4] == 0f && m[5] == 0f; }

		/// <summary>
		/// Applies the n matrix to the m matrix (in that order) and places the result in res
		/// </summary>
		/// <param name="m">The matrix to be applied to n</param>
		/// <param name="n">The matrix to m be applied</param>
		/// <param name="res">Resulting matrix</param>
		public static void M3_MultiplyAppend(float[] m, float[] n, float[] res)
		{
			// res is written while m and n are still read, so the aliased input is copied first.
			if (m == res) m = M3_Clone(m);
			else if (n == res) n = M3_Clone(n);
			// Computes m × n, so a point passes through m first and then n.
			res[A1] = (m[A1] * n[a1]) + (m[A2] * n[b1]);
			res[A2] = (m[A1] * n[a2]) + (m[A2] * n[b2]);
			res[B1] = (m[B1] * n[a1]) + (m[B2] * n[b1]);
			res[B2] = (m[B1] * n[a2]) + (m[B2] * n[b2]);
			res[C1] = (m[C1] * n[a1]) + (m[C2] * n[b1]) + n[c1];
			res[C2] = (m[C1] * n[a2]) + (m[C2] * n[b2]) + n[c2];
		}
		/// <summary>
		/// Computes n × m, so a point passes through n first and then m.
		/// </summary>
		public static void M3_MultiplPrepend(float[] m, float[] n, float[] res)
		{
			// res is written while m and n are still read, so an aliased input is copied first.
			if (m == res) m = M3_Clone(m);
			if (n == res) n = M3_Clone(n);
			res[C2] = (n[c1] * m[a2]) + (n[c2] * m[b2]) + m[c2];
			res[C1] = (n[c1] * m[a1]) + (n[c2] * m[b1]) + m[c1];
			res[A1] = (n[a1] * m[a1]) + (n[a2] * m[B1]);
			res[A2] = (n[a1] * m[a2]) + (n[a2] * m[b2]);
			res[B1] = (n[b1] * m[a1]) + (n[b2] * m[b1]);
			res[B2] = (n[b1] * m[a2]) + (n[b2] * m[b2]);
		}

		/// <summary>
		/// Inverts the matrix
		/// </summary>
		/// <param name="m">The matrix</param>
		/// <param name="res">Result matrix</param>
		public static void M3_Invert(float[] m, float[] res)
		{
			if (M3_IsIdentity(m)) { M3_Reset(res); return; }
			if (m == res) m = M3_Clone(m);
			// This is the reciprocal of the determinant. A singular matrix yields infinity here
			// and infinite or NaN entries, with no exception.
			float det = 1 / (m[A1] * m[B2] - m[B1] * m[A2]);
			res[A1] = m[B2] * det;
			res[A2] = -m[A2] * det;
			res[B1] = -m[B1] * det;
			res[B2] = m[A1] * det;
			// Translation of the inverse. A pure translation (5,3) inverts to (-5,-3).
			res[C1] = (m[B1] * m[c2] - m[B2] * m[c1]) * det;
			res[C2] = (m[A2] * m[c1] - m[A1] * m[c2]) * det;
		}

		/// <summary>
		/// Gets copy of this matrix
		/// </summary>
		public static float[] M3_Clone(float[] m)
		{
			return new[] { m[0], m[1], m[2], m[3], m[4], m[5] };
		}

		/// <summary>
		/// Copies n into m, so the destination comes first.
		/// </summary>
		public static void M3_Copy(float[] m, float[] n)
		{
			m[0] = n[0];
			m[1] = n[1];
			m[2] = n[2];
			m[3] = n[3];
			m[4] = n[4];
			m[5] = n[5];
		}

		#region Transforms

		/// <summary>
		/// Prepends a translation transform to this matrix with prepend order.
		/// </summary>
		/// <param name="dx">The value to translate this matrix in the x-axis.</param>
		/// <param name="dy">The value to translate this matrix in the y-axis.</param>
		public static void M3_Translate(float[] m, float dx, float dy)
		{
			M3_Translate(m, dx, dy, MatrixOrder.Prepend); // Use the pre-order by default
		}

		/// <summary>
		/// Applies a translation transform to this matrix.
		/// </summary>
		/// <param name="dx">The value to translate this matrix in the x-axis</param>
		/// <param name="dy">The value to translate this matrix in the y-axis</param>
		/// <param name="order">An enumeration that represents the order of multiplication</param>
		public static void M3_Translate(float[] m, float dx, float dy, MatrixOrder order)
		{
			if (order == MatrixOrder.Append)
			{
				m[4] += dx;
				m[5] += dy;
				return;
			}
			// Prepend runs (dx,dy) through the linear part. With a scale of 2, translating by
			// (5,0) adds 10 to C1. Append adds the raw offset.
			m[4] += (m[0] * dx) + (m[2] * dy);
			m[5] += (m[1] * dx) + (m[3] * dy);
		}

		/// <summary>
		/// Apply shear transform with pre-order.
		/// </summary>
		public static void M3_Shear(float[] m, float dx, float dy)
		{
			M3_Shear(m, dx, dy, MatrixOrder.Prepend);
		}

		/// <summary>
		/// Applies shear transform with pre-order or append order.
		/// </summary>
		public static void M3_Shear(float[] m, float dx, float dy, MatrixOrder order)
		{
			float m0 = m[0], m1 = m[1], m2 = m[2], m4 = m[4];
			if (order == MatrixOrder.Append)
			{
				m[0] += (m[1] * dx);
				m[1] += (m0 * dy);
				m[2] += (m[3] * dx);
				m[3] += (m2 * dy);
				m[4] += (m[5] * dx);
				m[5] += (m4 * dy);
				return;
			}
			m[0] += (m[2] * dy);
			m[1] += (m[3] * dy);
			m[2] += (m0 * dx);
			m[3] += (m1 * dx);
		}

		public static void M3_RotateAt(float[] m, float angle, PointF point)
		{
			M3_RotateAt(m, angle, point, MatrixOrder.Prepend);
		}
		public static void M3_RotateAt(float[] m, float angle, PointF point, MatrixOrder order)
		{
			// The angle is in degrees. With A2 = sin and B1 = -sin, 90 maps (1,0) to (0,1).
			float a = RadiansPerDegree * angle;
			var n = M3_Identity;
			n[A1] = (float)Math.Cos(a);
			n[A2] = (float)Math.Sin(a);
			n[B1] = -n[A2];
			n[B2] = n[A1];
			// Append rotates about point after m.
			if (order == MatrixOrder.Append) { M3_Translate(m, -point.X, -point.Y, MatrixOrder.Append); M3_MultiplyAppend(m, n, m); M3_Translate(m, point.X, point.Y, MatrixOrder.Append); return; }
			// The result maps a point through the shift by -point, the rotation, m, and then the
			// shift by +point.
			M3_Translate(n, -point.X, -point.Y, MatrixOrder.Prepend);
			M3_MultiplyAppend(n, m, n);
			M3_Translate(n, point.X, point.Y, MatrixOrder.Append);
			M3_Copy(m, n);
		}

		public static void M3_Scale(float[] m, float dx, float dy)
		{
			M3_Scale(m, dx, dy, MatrixOrder.Prepend);
		}
		public static void M3_Scale(float[] m, float dx, float dy, MatrixOrder order)
		{
			if (order == MatrixOrder.Append)
			{
				m[A1] *= dx;
				m[A2] *= dy;
				m[B1] *= dx;
				m[B2] *= dy;
				m[C1] *= dx;
				m[C2] *= dy;
				return;
			}
			m[A1] *= dx;
			m[A2] *= dx;
			m[B1] *= dy;
			m[B2] *= dy;
		}

		public static void M3_FlipX(float[] m)
		{
			m[A1] = -m[A1];
			m[A2] = -m[A2];
		}

		public static void M3_FlipY(float[] m)
		{
			m[B1] = -m[B1];
			m[B2] = -m[B2];
		}

		#endregion

		public static PointF M3_TransformPoint(float[] m, PointF point)
		{
			return new PointF((point.X * m[A1]) + (point.Y * m[B1]) + m[C1],
				(point.X * m[A2]) + (point.Y * m[B2]) + m[C2]);
		}

		public static void M3_TransformPoints(float[] m, PointF[] points)
		{
			for (int i = 0; i < points.Length; i++ )
			{
                // The original X is kept in x because the new Y still needs it.
                float x = points[i].X, y = points[i].Y;
                points[i].X = (x * m[A1]) + (y * m[B1]) + m[C1];
                points[i].Y = (x * m[A2]) + (y * m[B2]) + m[C2];
			}
		}
		#endregion
	}
}
