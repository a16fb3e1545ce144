using System;

namespace CyvaNex
{
	/// <summary>
	/// Forces a garbage collection; with waitForFinalizers the pending finalizers run and what they
	/// free is collected too.
	/// </summary>
	public static class DXHelper_GC
	{
		public static void Collect(bool waitForFinalizers)
		{
			GC.Collect();
			if (waitForFinalizers)
			{
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}
		}
	}
}
