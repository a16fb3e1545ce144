/*
 * Declares P/Invoke entry points into DXPhysicsNative.dll, all using the Cdecl convention, plus
 * callback delegate types and a byte-sized shape enum. Native objects travel as IntPtr handles.
 * Space_Create returns a space handle that the Space_* queries, Space_Step, Space_Dispose and the
 * Body_Create* calls take. Body handles returned by Body_Create* feed the Body_* accessors until
 * Body_Dispose. Queries hand bodies back in three ways: as a returned handle, through a callback
 * delegate, or by filling a caller-supplied array.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Internal, so these raw entry points can be called only from inside this assembly.
    /// </summary>
    internal static class DXPhysicsNative
    {
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern PointF Sumar(int a, int b);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern float Space_IsLocked(IntPtr space);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Space_Step(IntPtr space, float timeStep);

        /// <summary>
        /// gravityX and gravityY give the gravity vector and iterations is an int count. The
        /// returned IntPtr is the handle the other Space_* calls expect.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Space_Create(float gravityX, float gravityY, int iterations);

        /// <summary>
        /// Releases the space behind a handle obtained from Space_Create.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Space_Dispose(IntPtr space);

        /// <summary>
        /// Traces from (x1, y1) to (x2, y2) with the given radius, filtered by a 32-bit mask. The
        /// result comes back as a raw pointer.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Space_RayCast(IntPtr space, float x1, float y1, float x2, float y2, float radius, UInt32 mask);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern float Space_GetAvailableSpace(IntPtr space, float x1, float y1, float x2, float y2, float radius, UInt32 mask);

        /// <summary>
        /// Delegates passed to native code are turned into function pointers. The caller has to
        /// keep the delegate instance referenced for as long as native code may invoke it, or the
        /// garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Space_EntityCallback(IntPtr data);

        /// <summary>
        /// Results come back through func, which receives an IntPtr per invocation, instead of
        /// through a return value.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Space_GetBodiesInArea(IntPtr space, float x1, float y1, float x2, float y2, UInt32 mask, Space_EntityCallback func);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Space_GetBodiesInRadius(IntPtr space, float x1, float y1, float radius, UInt32 mask, Space_EntityCallback func);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Space_GetNearestBody(IntPtr space, float x, float y, float radius, UInt32 mask);

        /// <summary>
        /// SizeParamIndex = 5 is zero-based: space, x1, y1, radius, mask, then maxElements. So
        /// maxElements tells the marshaler the array length, and elements should hold at least that
        /// many entries.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 Space_GetBodiesInRadiusFast(IntPtr space, float x1, float y1, float radius, UInt32 mask, int maxElements, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] IntPtr[] elements);

        /// <summary>
        /// Without MarshalAs, the bool return is marshaled as a 4-byte Win32 BOOL, so native code
        /// must return a value of that width.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool Space_OnCollisionCallBack(IntPtr body1, IntPtr body2);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Space_SetCollisionCallback(IntPtr space, Space_OnCollisionCallBack func);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Space_OnSeparationCallBack(IntPtr body1, IntPtr body2);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Space_SetSeparationCallback(IntPtr space, Space_OnSeparationCallBack func);

        /// <summary>
        /// With Pack = 1 and ByValArray, the layout is 100 inline pointers followed directly by
        /// Length, with no padding. That is 804 bytes in a 64-bit process and 404 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IntPtrArrayStruct
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public IntPtr[] Array;
            public int Length;
        }

        /// <summary>
        /// shape is a plain int here. width and height size the sensor, and the two masks set its
        /// category and collision bits. The new sensor comes back as a handle.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Body_AddSensor(IntPtr body, int shape, float width, float height, UInt32 categoryMask, UInt32 collisionMask);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Body_Create(IntPtr space, float mass, float x, float y, float radius);

        /// <summary>
        /// The circle variant takes one radius, while Body_CreateRectangle takes width and height.
        /// Both return the new body handle.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Body_CreateCircle(IntPtr space, float mass, float x, float y, float radius);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Body_CreateRectangle(IntPtr space, float mass, float x, float y, float width, float height);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_Dispose(IntPtr body);

        /// <summary>
        /// SizeF and PointF are returned by value as two floats each, so the native function must
        /// return a matching two-float struct.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern SizeF Body_GetSize(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetSize(IntPtr body, float width, float height);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern PointF Body_GetPosition(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetPosition(IntPtr body, float x, float y);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern PointF Body_GetVelocity(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetVelocity(IntPtr body, float x, float y);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern PointF Body_GetForce(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetForce(IntPtr body, float x, float y);

        /// <summary>
        /// DXBodyType is marshaled as its underlying integer type, so its values must match the
        /// native enumeration.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern DXBodyType Body_GetType(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetType(IntPtr body, DXBodyType type);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Body_GetUserData(IntPtr body);

        /// <summary>
        /// Attaches an opaque pointer to the body, which can be read back through Body_GetUserData.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetUserData(IntPtr body, IntPtr data);

        /// <summary>
        /// Same default bool marshaling as the collision callback: a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Body_Collides(IntPtr body1, IntPtr body2);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 Body_GetCategoryMask(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 Body_GetCollisionMask(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetCategoryMask(IntPtr body, UInt32 mask);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetCollisionMask(IntPtr body, UInt32 mask);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 Body_GetCategory(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetCategory(IntPtr body, UInt32 Category);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern float Body_GetMass(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetMass(IntPtr body, float mass);

        /// <summary>
        /// The impulse vector is applied at a point given in world coordinates (worldX, worldY),
        /// not relative to the body. Body_ApplyForceAtWorldPoint works the same way.
        /// </summary>
        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_ApplyImpulseAtWorldPoint(IntPtr body, float impulseX, float impulseY, float worldX, float worldY);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_ApplyForceAtWorldPoint(IntPtr body, float ForceX, float ForceY, float worldX, float worldY);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Body_GetShape(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Shape_GetUserData(IntPtr shape);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Body_GetCollisionCallbackType(IntPtr body);

        [DllImport("DXPhysicsNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Body_SetCollisionCallbackType(IntPtr body, uint type);
    }
}
namespace CyvaNex
{
    /// <summary>
    /// Byte-sized shape kinds numbered 0 to 3 in declaration order: None, Circle, Rectangle,
    /// Automatic.
    /// </summary>
    public enum DXPhysicalShape : byte
    {
        None,
        Circle,
        Rectangle,
        Automatic
    }
}
