/*
 * DXSimpleLock is a non-reentrant spin lock on one flag. The Fake classes expose the same methods
 * with empty bodies. DXSimpleReadWriteLock counts readers and a writer under a DXSimpleLock.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace CyvaNex
{
	public class DXSimpleLock
	{
		private int _Value = 0; // 0 unlocked, 1 locked.

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Enter()
		{
			// Not reentrant: a holder that calls Enter again spins until some other thread calls
			// Exit.
			if(Interlocked.CompareExchange(ref _Value, 1, 0) != 0)
			{
				Wait();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Wait()
		{
			while(Interlocked.CompareExchange(ref _Value, 1, 0) != 0)
			{
				Thread.SpinWait(20);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Exit()
		{
			// Clears the flag whichever thread calls it.
			_Value = 0;
		}

		public bool Available { get { return _Value == 0; } }
	}

	public class DXFakeSimpleLock
	{
		public void Enter() { }

		private void Wait() { }

		public void Exit() { }

		public bool Available { get { return true; } }
	}

	public class DXFakeReadWriteLock
	{
		public void EnterReadLock() { }

		public void ExitReadLock() { }

		public void EnterWriteLock() { }

		public void ExitWriteLock() { }
	}

	public class DXSimpleReadWriteLock
	{
		DXSimpleLock _Lock = new DXSimpleLock();

		short _NReaders = 0;
		bool _Writing = false;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterReadLock()
		{
			// Takes the inner lock again and again until no writer is active, then counts the
			// reader before releasing it.
			while(true)
			{
				_Lock.Enter();

				if(!_Writing) break;

				_Lock.Exit();
			}
			_NReaders++;
			_Lock.Exit();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitReadLock()
		{
			_Lock.Enter();
			_NReaders--;
			_Lock.Exit();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnterWriteLock()
		{
			while(true)
			{
				_Lock.Enter();

				// A writer proceeds only when no writer is active and no reader is counted.
				if(!_Writing && _NReaders <= 0) break;

				_Lock.Exit();
			}
			_Writing = true;
			_Lock.Exit();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ExitWriteLock()
		{
			_Lock.Enter();
			_Writing = false;
			_Lock.Exit();
		}
	}
}
