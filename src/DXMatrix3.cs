using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
	/// <summary>
	/// 3x3 matrix stored as an object
	/// x = A1
	/// y = A2
	/// w = B1
	/// h = B2
	/// Contains c1,c2 (x,y) displacement elements
	/// 
	/// NOTES:
	/// http://stackoverflow.com/questions/16100/convert-a-string-to-an-enum-in-c-sharp benchmark enum performance
	/// http://stackoverflow.com/questions/400090/enums-vs-defining-constants-in-a-class-c-sharp performance enums vs constants
	/// </summary>
	public class DXMatrix3
	{
		public enum MatrixOrder
		{
			Prepend,
			Append
		}

		#region Constants

		public const float SQRT_2 = 1.41421366f;

		public const float SQRT_3 = 1.7320508f;

		public const float RWGT = 0.3086f;

		public const float GWGT = 0.6094f;

		public const float BWGT = 0.082f;

		public const float RadiansPerDegree = (float)(Math.PI / 180); // 0.017453292f

		#endregion

		#region Properties
		/// <summary>
		/// A1 and B2 default to 1, so new DXMatrix3() is already the identity, and M3_Identity
		/// relies on that.
		/// </summary>
		public float A1 = 1f, A2, B1, B2 = 1f, C1, C2;
		
		// Cache matrix used for temporary calculations (overflow with recursive code)
		[ThreadStatic]
		private static DXMatrix3 _MMultiplyAppend;
		/// <summary>
		/// Each thread gets its own scratch matrices. A field initializer would run for only one
		/// thread, so both are created lazily on first use.
		/// </summary>
		[ThreadStatic]
		private static DXMatrix3 _MRotate;

		public DXMatrix3() { }
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public DXMatrix3(float a1, float a2, float b1, float b2, float c1, float c2)
		{
			this.A1 = a1;
			this.A2 = a2;
			this.B1 = b1;
			this.B2 = b2;
			this.C1 = c1;
			this.C2 = c2;
		}

		/// <summary>
		/// Random and default properties
		/// </summary>
		public static DXMatrix3 M3_Identity { get { return new DXMatrix3(); } }
		public static DXMatrix3 M3_Random
		{
			get
			{
				return new DXMatrix3(
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble(),
				(float)DXScene.GlobalRandom.NextDouble());
			}
		}
		#endregion

		#region Matrix math

		/// <summary>
		/// Sets the specified matrix m to the identity transform
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Reset(DXMatrix3 m)
		{
			m.A1 = 1f;
			m.A2 = 0f;
			m.B1 = 0f;
			m.B2 = 1f;
			m.C1 = 0f;
			m.C2 = 0f;
		}

		/// <summary>
		/// Determines whether the specified matrix is the identity transform
		/// </summary>
		/// <param name="m">The matrix</param>
		/// <returns>true if the m matrix is the identity transform; otherwise, false</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool M3_IsIdentity(DXMatrix3 m) { return m.A1 == 1 && m.A2 == 0 && m.B1 == 0 && m.B2 == 1 && m.C1 == 0 && m.C2 == 0; }

		/// <summary>
		/// Applies the n matrix to the m matrix (in that order) and places the result in res
		/// </summary>
		/// <param name="m">The matrix to be applied to n</param>
		/// <param name="n">The matrix to m be applied</param>
		/// <param name="res">Resulting matrix</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_MultiplyAppend(DXMatrix3 m, DXMatrix3 n, DXMatrix3 res)
		{
			// When m is also res, m is copied into the reusable scratch instead of allocating a
			// new matrix. n is cloned only if it is res instead.
			if (m == res)
			{
				// Create a static matrix and use the cache method from there
				if (_MMultiplyAppend == null) _MMultiplyAppend = M3_Clone(m);
				else M3_Copy(_MMultiplyAppend, m);
				m = _MMultiplyAppend;
			}
			else if (n == res) n = M3_Clone(n);
			res.A1 = (m.A1 * n.A1) + (m.A2 * n.B1);
			res.A2 = (m.A1 * n.A2) + (m.A2 * n.B2);
			res.B1 = (m.B1 * n.A1) + (m.B2 * n.B1);
			res.B2 = (m.B1 * n.A2) + (m.B2 * n.B2);
			res.C1 = (m.C1 * n.A1) + (m.C2 * n.B1) + n.C1;
			res.C2 = (m.C1 * n.A2) + (m.C2 * n.B2) + n.C2;
		}
		/// <summary>
		/// Computes n × m, so a point passes through n first and then m.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_MultiplPrepend(DXMatrix3 m, DXMatrix3 n, DXMatrix3 res)
		{
			if (m == res) m = M3_Clone(m);
			res.C2 = (n.C1 * m.A2) + (n.C2 * m.B2) + m.C2;
			res.C1 = (n.C1 * m.A1) + (n.C2 * m.B1) + m.C1;
			res.A1 = (n.A1 * m.A1) + (n.A2 * m.B1);
			res.A2 = (n.A1 * m.A2) + (n.A2 * m.B2);
			res.B1 = (n.B1 * m.A1) + (n.B2 * m.B1);
			res.B2 = (n.B1 * m.A2) + (n.B2 * m.B2);
		}

		/// <summary>
		/// Inverts the matrix
		/// </summary>
		/// <param name="m">The matrix</param>
		/// <param name="res">Result matrix</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Invert(DXMatrix3 m, DXMatrix3 res)
		{
			if (m.A1 == 1 && m.A2 == 0 && m.B1 == 0 && m.B2 == 1 && m.C1 == 0 && m.C2 == 0) { M3_Reset(res); return; }
			if (m == res) m = M3_Clone(m);
			// A singular matrix makes det infinite, with no exception.
			float det = 1 / (m.A1 * m.B2 - m.A2 * m.B1);
			res.A1 = m.B2 * det;
			res.A2 = -m.A2 * det;
			res.B1 = -m.B1 * det;
			res.B2 = m.A1 * det;
			// This reuses the res entries just computed. It equals -(C1*A1' + C2*B1'), so
			// translation (5,3) inverts to (-5,-3).
			res.C1 = -res.B1 * m.C2 - res.A1 * m.C1;
			res.C2 = -res.A2 * m.C1 - res.B2 * m.C2;
		}

		/// <summary>
		/// Gets copy of this matrix
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static DXMatrix3 M3_Clone(DXMatrix3 m)
		{
			return new DXMatrix3(m.A1, m.A2, m.B1, m.B2, m.C1, m.C2);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Copy(DXMatrix3 m, DXMatrix3 n)
		{
			// Copies n into m, so the destination comes first.
			m.A1 = n.A1;
			m.A2 = n.A2;
			m.B1 = n.B1;
			m.B2 = n.B2;
			m.C1 = n.C1;
			m.C2 = n.C2;
		}

		#region Transforms

		/// <summary>
		/// Prepends a translation transform to this matrix with prepend order.
		/// </summary>
		/// <param name="dx">The value to translate this matrix in the x-axis.</param>
		/// <param name="dy">The value to translate this matrix in the y-axis.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Translate(DXMatrix3 m, float dx, float dy)
		{
			M3_Translate(m, dx, dy, MatrixOrder.Prepend); // Use the pre-order by default
		}

		/// <summary>
		/// Applies a translation transform to this matrix.
		/// </summary>
		/// <param name="dx">The value to translate this matrix in the x-axis</param>
		/// <param name="dy">The value to translate this matrix in the y-axis</param>
		/// <param name="order">An enumeration that represents the order of multiplication</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Translate(DXMatrix3 m, float dx, float dy, MatrixOrder order)
		{
			if (order == MatrixOrder.Append)
			{
				m.C1 += dx;
				m.C2 += dy;
				return;
			}
			m.C1 += (m.A1 * dx) + (m.B1 * dy);
			m.C2 += (m.A2 * dx) + (m.B2 * dy);
		}

		/// <summary>
		/// Apply shear transform with pre-order.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Shear(DXMatrix3 m, float dx, float dy)
		{
			M3_Shear(m, dx, dy, MatrixOrder.Prepend);
		}

		/// <summary>
		/// Applies shear transform with pre-order or append order.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Shear(DXMatrix3 m, float dx, float dy, MatrixOrder order)
		{
			float a1 = m.A1, a2 = m.A2, b1 = m.B1, c1 = m.C1;
			if (order == MatrixOrder.Append)
			{
				m.A1 += (m.A2 * dx);
				m.A2 += (a1 * dy);
				m.B1 += (m.B2 * dx);
				m.B2 += (b1 * dy);
				m.C1 += (m.C2 * dx);
				m.C2 += (c1 * dy);
				return;
			}
			m.A1 += (m.B1 * dy);
			m.A2 += (m.B2 * dy);
			m.B1 += (a1 * dx);
			m.B2 += (a2 * dx);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Rotate(DXMatrix3 m, float angle)
		{
			// Check comments on M3_RotateAt
			// I am using a static cache because it's not used anywhere else
			float a = RadiansPerDegree * angle;
			// _MRotate is shared with M3_RotateAt on the same thread and is reset before each use.
			if (_MRotate == null) _MRotate = M3_Identity;
			else _MRotate.Reset(); // Reset to identity instead of new allocation
			var n = _MRotate;
			n.A1 = (float)Math.Cos(a);
			n.A2 = (float)Math.Sin(a);
			n.B1 = -n.A2;
			n.B2 = n.A1;
			// Computes R × m, so the rotation about the origin is applied before m. n is res here,
			// so the multiply takes the _MMultiplyAppend path.
			M3_MultiplyAppend(n, m, n);
			M3_Copy(m, n);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_RotateAt(DXMatrix3 m, float angle, PointF point)
		{
			M3_RotateAt(m, angle, point, MatrixOrder.Prepend);
		}

		/// <summary>
		/// Rotates the matrix around the given point, using a thread-static matrix as temporary storage.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_RotateAt(DXMatrix3 m, float angle, PointF point, MatrixOrder order)
		{
			float a = RadiansPerDegree * angle;
			if (_MRotate == null) _MRotate = M3_Identity;
			else _MRotate.Reset(); // Reset to identity instead of new allocation
			var n = _MRotate;
			n.A1 = (float)Math.Cos(a);
			n.A2 = (float)Math.Sin(a);
			n.B1 = -n.A2;
			n.B2 = n.A1;
			// Append rotates about point after m.
			if (order == MatrixOrder.Append) { M3_Translate(m, -point.X, -point.Y, MatrixOrder.Append); M3_MultiplyAppend(m, n, m); M3_Translate(m, point.X, point.Y, MatrixOrder.Append); return; }
			// The result maps a point through the shift by -point, the rotation, m, and then the
			// shift by +point.
			M3_Translate(n, -point.X, -point.Y, MatrixOrder.Prepend);
			M3_MultiplyAppend(n, m, n);
			M3_Translate(n, point.X, point.Y, MatrixOrder.Append);
			M3_Copy(m, n);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Reset()
		{
			A1 = 1f;
			A2 = 0;
			B1 = 0;
			B2 = 1f;
			C1 = 0;
			C2 = 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Scale(DXMatrix3 m, float dx, float dy)
		{
			M3_Scale(m, dx, dy, MatrixOrder.Prepend);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_Scale(DXMatrix3 m, float dx, float dy, MatrixOrder order)
		{
			if (order == MatrixOrder.Append)
			{
				m.A1 *= dx;
				m.A2 *= dy;
				m.B1 *= dx;
				m.B2 *= dy;
				m.C1 *= dx;
				m.C2 *= dy;
				return;
			}
			m.A1 *= dx;
			m.A2 *= dx;
			m.B1 *= dy;
			m.B2 *= dy;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_FlipX(DXMatrix3 m)
		{
			m.A1 = -m.A1;
			m.A2 = -m.A2;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_FlipY(DXMatrix3 m)
		{
			m.B1 = -m.B1;
			m.B2 = -m.B2;
		}
		#endregion

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static PointF M3_TransformPoint(DXMatrix3 m, PointF point)
		{
			return new PointF((point.X * m.A1) + (point.Y * m.B1) + m.C1,
				(point.X * m.A2) + (point.Y * m.B2) + m.C2);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_TransformPoints(DXMatrix3 m, PointF[] points)
		{
			for (int i = 0; i < points.Length; i++)
			{
				// The original X is kept in x because the new Y still needs it.
				float x = points[i].X, y = points[i].Y;
				points[i].X = (x * m.A1) + (y * m.B1) + m.C1;
				points[i].Y = (x * m.A2) + (y * m.B2) + m.C2;
			}
		}
		/// <summary>
		/// points needs at least 4 entries: 0 is the origin, 1 is (w,0), 2 is (0,h) and 3 is (w,h),
		/// each transformed. For the identity with C = (10,20) and size 4x3, this gives (10,20),
		/// (14,20), (10,23) and (14,23).
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void M3_TransformRectAtOrigin(DXMatrix3 m, SizeF s, PointF[] points)
		{
			float w = s.Width, h = s.Height;
			points[0].X = m.C1;
			points[0].Y = m.C2;
			float pw_x = (w * m.A1) + m.C1;
			float pw_y = (w * m.A2) + m.C2;
			float ph_x = (h * m.B1) + m.C1;
			float ph_y = (h * m.B2) + m.C2;
			// pw and ph each already include C once, so one C is subtracted.
			points[3].X = pw_x + ph_x - m.C1;
			points[3].Y = pw_y + ph_y - m.C2;
			points[1].X = pw_x;
			points[1].Y = pw_y;
			points[2].X = ph_x;
			points[2].Y = ph_y;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void MakeIdentity()
		{
			A1 = 1;
			A2 = 0;
			B1 = 0;
			B2 = 1;
			C1 = 0;
			C2 = 0;
		}
		#endregion
	}
}
