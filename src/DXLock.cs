/*
 * Reentrant spin lock: the owning thread may call Enter again, and _Value counts its nested
 * entries until matching Exit calls bring it back to 0.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace CyvaNex
{
	public class DXLock
	{
		private int _Value = 0; // 0 unlocked, 1 locked.
		private int _ThreadID = 0;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Enter()
		{
			if(_ThreadID == Thread.CurrentThread.ManagedThreadId)
			{
				// Already locked by same thread
				_Value++;
				return;
			}
			if(Interlocked.CompareExchange(ref _Value, 1, 0) != 0)
			{
				Wait();
			}
			_ThreadID = Thread.CurrentThread.ManagedThreadId;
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
			// The owner is cleared at the last level, before the count drops to 0 and another
			// thread's CompareExchange can succeed.
			if(_Value == 1)
			{
				_ThreadID = 0;
			}
			_Value--;
		}
	}
}
