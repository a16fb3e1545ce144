/*
 * Static front end to a native 2D physics space. Init creates the space and registers the
 * collision and separation callbacks, UpdateDefaultTime runs one fixed step, and the query methods
 * (ray casts, area and radius searches, nearest body) turn native results back into entities.
 * Native code reports bodies as GCHandle pointers whose Target is a DXPhysicBody, and its UserData
 * or GameEntity gives the entity. Sync guards stepping, and EntitiesAt_Safe wraps a query in the
 * same lock. Actions passed to Invoke go to PostMethods, whose ExecuteAll runs before each step
 * and in FinishPhysics.
 */
namespace CyvaNex;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;


public static class DXPhysicWorld
{
	public static object Sync = new object();
	public static object SyncBodyList = new object();
	internal static DXPostMethodManager PostMethods = new DXPostMethodManager();

	public static List<DXPhysicBody> Bodies { get; set; }

	public static double LastTimeUpdatePhysics = 0;

	// Turn on or off physics interpolation.  When this is off, movement may appear
	// jerky because the physics system doesn't normally move objects to align with
	// exact frame boundaries.
	public const bool UsePhysicsInterpolation = true;

	public static uint Iteration = 0;

	// This is used to figure out how far to interpolate between game logic steps.
	public static double TimeLastBodyPosition = 0;
	public static double TimeBodyPosition = 0;
	public static double FactorTimeForInterpolation = 0;

	// DEFINES
	public const int DefaultIterations = 10;
	public const double UpdatesPerSecond = 12;
	public const double UpdatesPerSecond2 = 144;
	/// <summary>
	/// UpdatesPerSecond is 12, so the fallback to UpdatesPerSecond2 is not taken and each step
	/// covers 1000 / 12 ≈ 83.3 ms, or about 0.0833 s.
	/// </summary>
	public const double PhysicsIntervalMs = (UpdatesPerSecond == 0) ? (1000 / UpdatesPerSecond2) : (1000 / UpdatesPerSecond);
	public const double PhysicsIntervalSeconds = (UpdatesPerSecond == 0) ? (1 / UpdatesPerSecond2) : (1 / UpdatesPerSecond);


	public static uint NUpdates = 0;

	public static IntPtr Handle = IntPtr.Zero;

	static DXPhysicsNative.Space_OnCollisionCallBack CollisionCallback = null;
	static DXPhysicsNative.Space_OnSeparationCallBack SeparationCallback = null;

	

	/// <summary>
	/// Calls the native physics library to check that it is loaded
	/// </summary>
	public static void CheckPhysics()
	{
		// Any call into the native library forces it to load, so a missing or unloadable library
		// shows up here as an exception.
		DXPhysicsNative.Sumar(1, 1);
	}

	public static bool Initialized
	{
		get; private set;
	}

	/// <summary>
	/// Initialize the physic world
	/// </summary>
	/// <param name="iterations"></param>
	public static void Init(int iterations = DefaultIterations)
	{
		Handle = DXPhysicsNative.Space_Create(0, 0, iterations);

		// The delegates are kept in static fields so the garbage collector cannot reclaim them
		// while the native space still holds their function pointers.
		CollisionCallback = new DXPhysicsNative.Space_OnCollisionCallBack(OnBodyCollision);
		SeparationCallback = new DXPhysicsNative.Space_OnSeparationCallBack(OnBodySeparation);

		DXPhysicsNative.Space_SetCollisionCallback(Handle, CollisionCallback);
		DXPhysicsNative.Space_SetSeparationCallback(Handle, SeparationCallback);

		Bodies = new List<DXPhysicBody>(10000);

		Initialized = true;
	}

	/// <summary>
	/// Dispose all bodies of the physic world
	/// </summary>
	public static void Clear()
	{
		lock (Sync)
		{
			// Iterates a copy of Bodies, so the loop stays valid even if Dispose changes the list.
			foreach (var body in Bodies.ToList())
			{
				body.Dispose();
			}

			PostMethods.Clear();

			
		}
	}

	/// <summary>
	/// Update all physic entities with physics, only if the time of one update has passed
	/// </summary>
	public static void UpdateDefaultTime()
	{
		// Exceptions are swallowed unless a debugger is attached; with a debugger attached the
		// filter is false and they propagate.
		try
		{
			if (!Initialized)
			{
				return;
			}

			lock (Sync)
			{
				// Inside one lock the order is: start hook, pending posted actions, each entity's
				// StartUpdatePhysics, one native step, finish hook. Every call steps by
				// PhysicsIntervalSeconds, regardless of how much real time has passed.
				DXGame.Current.OnStartPhysics();

				PostMethods.ExecuteAll();

				DXHelper_Task.For(0, Bodies.Count, (a, b) =>
				{
					for (int n = a; n < b; n++)
					{
						var entity = Bodies[n].GameEntity;
						if (entity != null)
						{
							entity.StartUpdatePhysics();
						}
					}
				}, 200, 0);

				Step(PhysicsIntervalSeconds);

				DXGame.Current.OnFinishPhysics();
			}

			// The position hand-off runs under DXGame.SyncLogic, after Sync has been released.
			lock (DXGame.SyncLogic)
			{
				TimeLastBodyPosition = TimeBodyPosition;
				TimeBodyPosition = DXGame.Current.GameTime;

				// The inverse of the game time between the last two updates, set before any body
				// is told of its new position; a gap of 0.0833 gives a factor of about 12.
				FactorTimeForInterpolation = (1.0 / (TimeBodyPosition - TimeLastBodyPosition)); // Prepare the factor before call DXPhysicBody.OnNewPositionComputed


				DXHelper_Task.For(0, Bodies.Count, (a, b) =>
				{
					for (int n = a; n < b; n++)
					{
						var body = Bodies[n];

						// Skips bodies that have no native handle, have no entity, or whose entity
						// is static.
						if (body.Handle != IntPtr.Zero && body.GameEntity != null && body.GameEntity.PhysicalType != DXBodyType.Static)
						{
							body.OnNewPositionComputed();
						}
					}
				}, 200, 0);
			}

			NUpdates++;

			Iteration++;
		}
		catch when (!DXGame.IsDebuggerAttached)
		{

		}
	}

	internal static void FinishPhysics()
	{
		PostMethods.ExecuteAll();
	}

	public static void Invoke(Action action)
	{
		PostMethods.Invoke(action);
	}


	public static void Wait()
	{
	}

	public static void Step(double time)
	{
		DXPhysicsNative.Space_Step(Handle, (float)time);
	}

	public static DXEntity GetEntityInPath(PointF a, PointF b, float radius, uint mask)
	{
		if (radius <= 0)
		{
			return GetEntityInPath(a, b, mask);
		}
		else
		{

			// The ray cast radius grows in steps of 0.5
			float rayRadius = Math.Min(0.5f, radius);

			// Casts a pair of rays, one on each side of a→b at offset rayRadius, and widens the
			// offset by 0.5 until it reaches radius. For radius 1.2 it tries offsets 0.5, 1.0 and
			// 1.2 (six rays) and returns the first entity hit.
			do
			{
				var p1 = DXHelper_Point.GetPointPerpendicularToLine(a, a, b, rayRadius);
				var p2 = DXHelper_Point.GetPointPerpendicularToLine(b, a, b, rayRadius);

				var e = GetEntityInPath(p1, p2, mask);
				if (e != null)
				{
					return e;
				}

				var p3 = DXHelper_Point.GetPointPerpendicularToLine(a, a, b, -rayRadius);
				var p4 = DXHelper_Point.GetPointPerpendicularToLine(b, a, b, -rayRadius);

				e = GetEntityInPath(p3, p4, mask);
				if (e != null)
				{
					return e;
				}

				// The loop ends after the pass at exactly radius. Math.Min below makes rayRadius
				// land on radius rather than pass it.
				if (rayRadius >= radius)
				{
					break;
				}

				rayRadius = Math.Min(radius, rayRadius + 0.5f);
			}
			while (true);

			return null;
		}
	}

	public static DXEntity GetEntityInPath(PointF a, PointF b, uint mask)
	{
		// The native ray cast returns zero for no hit and a GCHandle pointer otherwise. A hit
		// whose body UserData is not a DXEntity returns null, just like a miss.
		var rayCastResult = DXPhysicsNative.Space_RayCast(Handle, a.X, a.Y, b.X, b.Y, 0, mask);

		if (rayCastResult != IntPtr.Zero)
		{
			if (GCHandle.FromIntPtr(rayCastResult).Target is DXPhysicBody body)
			{
				return body.UserData as DXEntity;
			}
		}

		return null;
	}

	public static bool IsFreePath(PointF a, PointF b, float radius, uint mask)
	{
		if (radius <= 0)
		{
			return IsFreePath(a, b, mask);
		}
		else
		{

			// The ray cast radius grows in steps of 0.5
			float rayRadius = Math.Min(0.5f, radius);

			// Uses the same widening pattern as GetEntityInPath and returns false at the first
			// blocked ray.
			do
			{
				var p1 = DXHelper_Point.GetPointPerpendicularToLine(a, a, b, rayRadius);
				var p2 = DXHelper_Point.GetPointPerpendicularToLine(b, a, b, rayRadius);

				if (!IsFreePath(p1, p2, mask))
					return false;

				var p3 = DXHelper_Point.GetPointPerpendicularToLine(a, a, b, -rayRadius);
				var p4 = DXHelper_Point.GetPointPerpendicularToLine(b, a, b, -rayRadius);

				if (!IsFreePath(p3, p4, mask))
					return false;

				if (rayRadius >= radius)
				{
					break;
				}

				rayRadius = Math.Min(radius, rayRadius + 0.5f);
			}
			while (true);

			return true;
		}
	}

	public static bool IsFreePath(PointF a, PointF b, uint mask)
	{
		var rayCastResult = DXPhysicsNative.Space_RayCast(Handle, a.X, a.Y, b.X, b.Y, 0, mask);

		if (rayCastResult != IntPtr.Zero)
		{
			// Any DXPhysicBody that is hit blocks the path; a hit whose handle target is not a
			// body counts as free.
			if (GCHandle.FromIntPtr(rayCastResult).Target is DXPhysicBody body)
			{
				return false;
			}
		}

		return true;
	}

	public static float Space_GetAvailableSpace(PointF a, PointF b, float radius, uint mask)
	{
		return DXPhysicsNative.Space_GetAvailableSpace(Handle, a.X, a.Y, b.X, b.Y, radius, mask);
	}

	public static DXEntity GetNearestEntity(PointF p, float radius, uint mask)
	{
		var rayCastResult = DXPhysicsNative.Space_GetNearestBody(Handle, p.X, p.Y, radius, mask);

		if (rayCastResult != IntPtr.Zero)
		{
			if (GCHandle.FromIntPtr(rayCastResult).Target is DXPhysicBody body)
			{
				// Returns GameEntity, while the other queries read UserData.
				return body.GameEntity;
			}
		}

		return null;
	}

	public static List<T> EntitiesAt<T>(RectangleF area, uint mask, List<T> l) where T : DXEntity
	{
		if (l == null)
		{
			l = new List<T>();
		}
		else
		{
			l.Clear();
		}

		// The second corner is passed as area.Right and area.Bottom, so the native call receives
		// two corners, not a size.
		DXPhysicsNative.Space_GetBodiesInArea(Handle, area.X, area.Y, area.Right, area.Bottom, mask, (data) =>
		{
			if (GCHandle.FromIntPtr(data).Target is DXPhysicBody body)
			{
				if (body.UserData is T e)
				{
					l.Add(e);
				}
			}
		});

		return l;
	}

	public static List<T> EntitiesAt_Safe<T>(RectangleF area, uint mask, List<T> l = null) where T : DXEntity
	{
		lock (Sync)
		{
			return EntitiesAt(area, mask, l);
		}
	}

	public static List<T> EntitiesAt<T>(PointF position, float radius, uint mask, List<T> l) where T : DXEntity
	{
		if (l == null)
		{
			// Capacity grows with the square of the radius: radius 5 reserves 250 slots.
			l = new List<T>((int)(10 * radius * radius));
		}
		else
		{
			l.Clear();
		}

		DXPhysicsNative.Space_GetBodiesInRadius(Handle, position.X, position.Y, radius, mask, (data) =>
		{
			if (GCHandle.FromIntPtr(data).Target is DXPhysicBody body)
			{
				if (body.UserData is T e)
				{
					l.Add(e);
				}
			}
		});

		return l;
	}

	[ThreadStatic]
	static List<DXEntity> _EntitiesAtRegion = null;

	/// <summary>
	/// If list is null return the same list in each call
	/// </summary>
	/// <param name="position"></param>
	/// <param name="radius"></param>
	/// <param name="mask"></param>
	/// <param name="l"></param>
	/// <returns></returns>
	public static List<DXEntity> EntitiesAt(PointF position, float radius, uint mask, List<DXEntity> l)
	{
		// With no list given, the per-thread list shared with FastEntitiesAt is cleared and
		// returned. Its contents last only until the next such call on the same thread, so copy
		// them if they must be kept.
		if (l == null)
		{
			if (_EntitiesAtRegion == null)
			{
				_EntitiesAtRegion = new List<DXEntity>(100);
			}
			else
			{
				_EntitiesAtRegion.Clear();
			}

			l = _EntitiesAtRegion;
		}
		else
		{
			l.Clear();
		}

		DXPhysicsNative.Space_GetBodiesInRadius(Handle, position.X, position.Y, radius, mask, (data) =>
		{
			if (GCHandle.FromIntPtr(data).Target is DXPhysicBody body)
			{
				if (body.UserData is DXEntity e)
				{
					l.Add(e);
				}
			}
		});

		return l;
	}

	const int MaxEntitiesForFastEntitiesAtRegion = 1000;

	[ThreadStatic]
	static IntPtr[] _IntPtrArray = null;

	/// <summary>
	/// Entities around radius, using a fast sweep
	/// </summary>
	/// <param name="position"></param>
	/// <param name="radius"></param>
	/// <param name="mask"></param>
	/// <param name="l"></param>
	/// <returns></returns>
	public static List<DXEntity> FastEntitiesAt(PointF position, float radius, uint mask, List<DXEntity> l = null)
	{
		if (l == null)
		{
			if (_EntitiesAtRegion == null)
			{
				_EntitiesAtRegion = new List<DXEntity>(100);
			}
			else
			{
				_EntitiesAtRegion.Clear();
			}

			l = _EntitiesAtRegion;
		}
		else
		{
			l.Clear();
		}

		// The handle buffer is per thread and sized MaxEntitiesForFastEntitiesAtRegion, which is
		// also passed to the native call as its capacity; nfound entries are then read back.
		if (_IntPtrArray == null)
		{
			_IntPtrArray = new IntPtr[MaxEntitiesForFastEntitiesAtRegion];
		}

		int nfound = DXPhysicsNative.Space_GetBodiesInRadiusFast(Handle, position.X, position.Y, radius, mask, MaxEntitiesForFastEntitiesAtRegion, _IntPtrArray);

		for (int n = 0; n < nfound; n++)
		{
			var handle = GCHandle.FromIntPtr(_IntPtrArray[n]).Target;

			// Skips handles whose target is gone.
			if (handle == null)
			{
				continue;
			}

			if (handle is DXPhysicBody body)
			{
				if (body.UserData is DXEntity e)
				{
					l.Add(e);
				}
			}
		}

		return l;
	}

	static bool OnBodyCollision(IntPtr pBody1, IntPtr pBody2)
	{
		var body1 = GCHandle.FromIntPtr(pBody1).Target as DXPhysicBody;

		// Is Already Disposed
		if (body1 == null)
		{
			return false;
		}

		var e1 = body1.UserData as DXEntity;

		// Is Already Disposed
		if (e1 == null)
		{
			return false;
		}

		var body2 = GCHandle.FromIntPtr(pBody2).Target as DXPhysicBody;

		// Is Already Disposed
		if (body2 == null)
		{
			return false;
		}

		var e2 = body2.UserData as DXEntity;

		// Is Already Disposed
		if (e2 == null)
		{
			return false;
		}

		// Each side with its callback enabled may veto: the first OnCollisionWith that returns
		// false ends the check, so e2 is then not notified. true is returned only when both bodies
		// and entities exist and no enabled side refuses.
		if (e1.BodyCollisionCallbackActive)
		{
			// Dont dispatch the event if dispose
			if (!e1.OnCollisionWith(e2))
			{
				return false;
			}
		}

		if (e2.BodyCollisionCallbackActive)
		{
			// Dont dispatch the event if dispose
			if (!e2.OnCollisionWith(e1))
			{
				return false;
			}
		}

		return true;
	}

	static void OnBodySeparation(IntPtr pBody1, IntPtr pBody2)
	{
		var body1Handle = GCHandle.FromIntPtr(pBody1);

		// Is Already Disposed
		if (body1Handle.Target == null)
		{
			return;
		}

		var e1 = (body1Handle.Target as DXPhysicBody).UserData as DXEntity;

		// Is Already Disposed
		if (e1 == null)
		{
			return;
		}

		var body2Handle = GCHandle.FromIntPtr(pBody2);

		// Is Already Disposed
		if (body2Handle.Target == null)
		{
			return;
		}

		var e2 = (body2Handle.Target as DXPhysicBody).UserData as DXEntity;

		// Is Already Disposed
		if (e2 == null)
		{
			return;
		}

		// Separation has no veto; both entities are notified, e1 first.
		e1.OnSeparationWith(e2);
		e2.OnSeparationWith(e1);
	}
}
