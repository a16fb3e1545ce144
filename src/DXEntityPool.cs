/*
 * Recycles entities per template: each template keeps a list of spare instances behind its own
 * lock, New takes from it and Free returns to it. With pooling disabled or the list empty, New
 * creates a fresh instance. Free on an entity still in a scene clears its grid cell at once but
 * defers scene removal and pooling to the next frame start.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
	public static class DXEntityPool
	{
		public static int DefaultNumberOfItems = 0;
		public static int MaxItems = 200;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static DXEntity New(DXEntityTemplate template)
		{
			if (!DXPool.Enabled)
				return template.CreateInstance(null);

			template._LockPool.Enter();
			var pool = template._Pool;
			if (pool.Count == 0)
			{
				template._LockPool.Exit();
				return template.CreateInstance(null);
			}
			// Taking the last item means RemoveAt shifts nothing.
			var entity = pool[pool.Count - 1];
			pool.RemoveAt(pool.Count - 1);
			entity.OnPoolNew();
			template._LockPool.Exit();
			return entity;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Free(DXEntity entity)
		{
			if (!DXPool.Enabled)
				return;

			entity.Template._LockPool.Enter();
			// Checking the flag under the lock stops a second Free, or one on a disposed entity,
			// from queuing the same entity twice.
			if (entity.FreeingToPool || entity.Disposed)
			{
				entity.Template._LockPool.Exit();
				return;
			}
			entity.FreeingToPool = true;
			entity.Template._LockPool.Exit();

			if (entity.InScene)
			{
				if (entity.CacheWorldPosition)
					DXWorldGrid.ClearCellFor(entity);
				DXGame.Current.InvokeOnStartFrame(() =>
				{
					entity.RemoveFromScene();
					PerformFree(entity);
				});
			}
			else
				PerformFree(entity);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static void PerformFree(DXEntity entity)
		{
			entity.Template._LockPool.Enter();
			// When the list already holds MaxItems entries the entity is not stored and
			// FreeingToPool stays true, so later Free calls on it return early.
			if (entity.Template._Pool.Count < MaxItems)
			{
				entity.Template._Pool.Add(entity);
				entity.OnPoolFree();
				entity.FreeingToPool = false;
			}
			entity.Template._LockPool.Exit();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Clear()
		{
			foreach (var e in DXProject.Current.EntityTemplates.Values)
			{
				e._LockPool.Enter();
				e._Pool.Clear();
				e._LockPool.Exit();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Initialize(DXEntityTemplate template, int n)
		{
			template._LockPool.Enter();
			var pool = template._Pool;
			// Adds n fresh instances regardless of MaxItems; n of zero or less adds none.
			for (; n > 0; n--)
			{
				var entity = template.CreateInstance(null);
				entity.OnPoolFree();
				pool.Add(entity);
			}
			template._LockPool.Exit();
		}

		public static string Summary => DXGame.Current.EntitiesOfTemplates.ToDictionary(e => e.Template, e => e.Template._Pool).OrderByDescending(p => p.Value.Count).Select(p => $"{p.Key.Name} ({p.Value.Count})").ToFullString("\n");
	}
}
