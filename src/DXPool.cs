/*
 * When Enabled, recycles IDXPoolable objects per runtime type; otherwise New<T> just constructs
 * and Free discards. A reused object gets OnPoolNew as it leaves the pool and a stored one gets
 * OnPoolFree as it enters, and Free stores at most MaxItems per type. The lock is the reentrant
 * DXLock, so these callbacks may call the pool again on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
	public static class DXPool
	{
		public static bool Enabled { get; set; }

		private static DXLock _Lock = new DXLock();

		public static int DefaultNumberOfItems = 0;
		public static int MaxItems = 200;
		private static Dictionary<Type, List<IDXPoolable>> _DicEntitiesPerType = new Dictionary<Type, List<IDXPoolable>>();

		public static string Summary
		{
			get
			{
				// One "TypeName (count)" line per type, largest pool first.
				return _DicEntitiesPerType.OrderByDescending(p => p.Value.Count).Select(p => p.Key.Name + " (" + p.Value.Count + ")").ToFullString("\n", "", "");
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static List<IDXPoolable> GetList<T>(int n = 0)
		{
			return GetList(typeof(T), n);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static List<IDXPoolable> GetList(Type type, int n = 0)
		{
			List<IDXPoolable> res = null;
			if(!_DicEntitiesPerType.TryGetValue(type, out res))
			{
				if(n == 0)
				{
					res = new List<IDXPoolable>(DefaultNumberOfItems);
				}
				else
				{
					res = new List<IDXPoolable>(n);
				}
				_DicEntitiesPerType.Add(type, res);
			}
			return res;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T New<T>()
			where T : IDXPoolable, new()
		{
			if (!Enabled)
			{
				return new T();
			}
			{
				_Lock.Enter();

				List<IDXPoolable> list = GetList<T>();
				if (list.Count == 0)
				{
					_Lock.Exit();
					return new T();
				}
				T res = (T)(list[list.Count - 1]);
				list.RemoveAt(list.Count - 1);
				res.OnPoolNew();

				_Lock.Exit();
				return res;
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Free(IDXPoolable o)
		{			
			if(!Enabled)
			{
				return;
			}
			// Null is ignored; an object arriving when its list already holds MaxItems is not
			// stored and gets no OnPoolFree.
			if(o ==null)	{ return; }
			{
				_Lock.Enter();

				List<IDXPoolable> list = GetList(o.GetType());

				if(list.Count<MaxItems)
				{
					o.OnPoolFree();
					list.Add(o);
				}
				
				_Lock.Exit();
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Clear()
		{
			{
				_Lock.Enter();

				_DicEntitiesPerType.Clear();

				_Lock.Exit();
			}
		}
		/// <summary>
		/// Pre-fills n objects passed through OnPoolFree like freed ones; MaxItems is not applied
		/// here, and this runs even when Enabled is false.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Initialize<T>(int n)
			where T : IDXPoolable, new()
		{
			{
				_Lock.Enter();

				List<IDXPoolable> list = GetList<T>(n);

				for(int i = 0; i < n; i++)
				{
					T n1 = new T();
					n1.OnPoolFree();
					list.Add(n1);
				}
				_Lock.Exit();
			}
		}
	}
}
