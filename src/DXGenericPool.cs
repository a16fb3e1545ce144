/*
 * Keeps per-type lists of released objects so that New<T> can hand one back instead of
 * constructing a new one; lists are keyed by runtime type and created on first use. Its lock is a
 * DXFakeSimpleLock, whose Enter and Exit do nothing.
 */
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;

namespace CyvaNex
{
	public static class DXGenericPool
	{
		private static DXFakeSimpleLock _Lock = new DXFakeSimpleLock();

		public static int DefaultNumberOfItems = 0;
		private static Dictionary<Type, List<object>> _DicEntitiesPerType = new Dictionary<Type, List<object>>();

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static List<object> GetList<T>(int n = 0)
		{
			return GetList(typeof(T), n);
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static List<object> GetList(Type type, int n = 0)
		{
			List<object> res = null;
			// n sizes only a list created here; 0 falls back to DefaultNumberOfItems, and an
			// existing list keeps its capacity.
			if (!_DicEntitiesPerType.TryGetValue(type, out res))
			{
				if (n == 0)
				{
					res = new List<object>(DefaultNumberOfItems);
				}
				else
				{
					res = new List<object>(n);
				}
				_DicEntitiesPerType.Add(type, res);
			}
			return res;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static T New<T>()
			where T : new()
		{
			{
				_Lock.Enter();

				List<object> list = GetList<T>();
				if (list.Count == 0)
				{
					_Lock.Exit();
					return new T();
				}
				T res = (T)(list[list.Count - 1]);
				list.RemoveAt(list.Count - 1);

				_Lock.Exit();
				return res;
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Free(object o)
		{
			{
				_Lock.Enter();
				// Files o under its runtime type with no cap and no reset; a null o throws on
				// GetType.
				GetList(o.GetType()).Add(o);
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
		/// Pre-fills T's list with n fresh instances.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Initialize<T>(int n)
			where T : new()
		{
			{
				_Lock.Enter();

				List<object> list = GetList<T>(n);

				for (int i = 0; i < n; i++)
				{
					list.Add(new T());
				}
				_Lock.Exit();
			}
		}
	}
}
