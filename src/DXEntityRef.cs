/*
 * Keeps a reference to a game entity as both a ulong ID and a cached object. The ID is the stored
 * value, since the object is excluded from serialization. The object is looked up through
 * DXGame.Current.GetEntityByID when the ID is set or first read. ID 0 means no entity, and
 * assigning an entity copies its ID. The generic variant casts lookups with "as T", so an entity
 * of another type reads as null.
 */
namespace CyvaNex
{
//##################################################################################################
using System.Runtime.CompilerServices;

public struct DXEntityRef
{
	private ulong _IDEntity;
	public ulong IDEntity
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return _IDEntity;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		set
		{
			// Assigning the same ID again still retries the lookup if the cached object is null.
			if (_IDEntity == value)
			{
				if (_IDEntity != 0 && _Entity == null) _Entity = DXGame.Current.GetEntityByID(_IDEntity);
			}
			else
			{
				_IDEntity = value;
				if (_IDEntity == 0L)
				{
					_Entity = null;
				}
				else
				{
					_Entity = DXGame.Current.GetEntityByID(_IDEntity);
				}
			}
		}
	}

	private DXEntity _Entity;
	[CyvaNex.Serialization.ExcludeFromSerialization]
	public DXEntity Entity
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			if (_Entity != null) return _Entity;
			// A failed lookup leaves the cache null, so the next read asks the game again.
			if (_IDEntity != 0ul)
			{
				_Entity = (DXEntity)DXGame.Current.GetEntityByID(_IDEntity);
				if (_Entity == null) return null;
			}
			return _Entity;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		set
		{
			if (value == _Entity) return;
			if (value != null)
			{
				_Entity = value;
				_IDEntity = value.ID;
			}
			else
			{
				_IDEntity = 0ul;
				_Entity = null;
			}
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static implicit operator DXEntity(DXEntityRef entityRef) { return entityRef.Entity; }
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static implicit operator DXEntityRef(DXEntity entity) { return new DXEntityRef() { Entity = entity, }; }

	public override string ToString()
	{
		// Only the cached object is shown, so an ID that was set but never resolved prints
		// "(None)".
		if (_Entity == null) return "(None)";
		return _Entity.ToString();
	}

	/// <summary>
	/// Tests the ID only, so this is true even when no entity with that ID is found.
	/// </summary>
	public bool HasValue
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return _IDEntity != 0; }
	}

	public DXEntityRef(DXEntity entity) : this() { Entity = entity; }
}

public struct DXEntityRef<T> where T : DXEntity
{
	private ulong _IDEntity;
	public ulong IDEntity
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return _IDEntity;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		set
		{
			if (_IDEntity == value)
			{
				if (_IDEntity != 0 && _Entity == null) _Entity = DXGame.Current.GetEntityByID(_IDEntity) as T;
			}
			else
			{
				_IDEntity = value;
				if (_IDEntity == 0L)
				{
					_Entity = null;
				}
				else
				{
					// An entity of a type other than T resolves to null while _IDEntity keeps the
					// new value.
					_Entity = DXGame.Current.GetEntityByID(_IDEntity) as T;
				}
			}
		}
	}

	private T _Entity;
	[CyvaNex.Serialization.ExcludeFromSerialization]
	public T Entity
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			if (_Entity != null) return _Entity;
			if (_IDEntity != 0)
			{
				_Entity = DXGame.Current.GetEntityByID(_IDEntity) as T;
				if (_Entity == null) return default(T);
			}
			return _Entity;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		set
		{
			// There is no early return for the same object; both fields are simply rewritten.
			if (value != null)
			{
				_Entity = value;
				_IDEntity = value.ID;
			}
			else
			{
				_IDEntity = 0;
				_Entity = default(T);
			}
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static implicit operator T(DXEntityRef<T> entityRef) { return entityRef.Entity; }
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static implicit operator DXEntityRef<T>(T entity) { return new DXEntityRef<T>() { Entity = entity, }; }

	public override string ToString()
	{
		if (_Entity == null) return "(None)";
		return _Entity.ToString();
	}

	public DXEntityRef(T entity) : this() { Entity = entity; }

	public bool HasValue
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return _IDEntity != 0; }
	}
}

//##################################################################################################
}
