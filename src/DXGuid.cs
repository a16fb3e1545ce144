/*
 * Produces random nonzero 64-bit ids from two System.Random draws and formats them as zero-padded
 * 20-digit decimal strings.
 */
using System;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
	public static class DXGuid
	{
		static DXRandom _Random = new DXRandom();
		static DXSimpleLock _Lock = new DXSimpleLock();
		static System.Random _WindowsRandom = new System.Random();

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static ulong New()
		{
			{
				_Lock.Enter();
				// Each Next() result is below 2^31 and fills one 32-bit half; a result of zero is
				// drawn again.
				ulong res = ((ulong)_WindowsRandom.Next()) * 0x100000000U + ((ulong)_WindowsRandom.Next());

				_Lock.Exit();

				if (res == 0)
				{
					return New(); // Try again !
				}
				return res;
			}
		}

		public static string ToString(ulong value)
		{
			return value.ToString("D20");
		}
	}
}
