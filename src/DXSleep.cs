using System;
using System.Collections.Generic;
using System.Threading;

/*
 * What?
 * A replacement for System.Threading.Thread.Sleep
 *
 * Why?
 * Thread.Sleep is not very acurate.
 * Actual sleep time is usually a little longer that what is requested.
 * Inaccurate Sleep times can have a direct impact on Total Elaspsed Time.
 * 
 * So, you can use DXTimer.Tick() to control the actual Sleep time.
 * 
 * This class requires the use of DXTimer 
 */


using Timer = CyvaNex.DXTimer;

namespace CyvaNex
{
	/// <summary>
	/// Pauses the calling thread until the shared one-millisecond timer sees its wake-up time pass.
	/// Each thread keeps one request, reused on later calls.
	/// </summary>
	public static class DXSleep
	{
		public class SleepRequest
		{
			public double AwakeTime     {get; set;}
			public int    ThreadID      {get; set;}
			public EventWaitHandle Handle { get;set;} = new EventWaitHandle(false,EventResetMode.AutoReset);
		}
		static Timer    _Timer    = null;
		static Dictionary<int,SleepRequest> _Requests = new Dictionary<int, SleepRequest>();
		static DXSimpleLock _Lock     = new DXSimpleLock();

		//######################################################################
		public static void Sleep(double ms)
		{
			if (_Timer == null)
			{
				_Timer = new Timer();
				_Timer.Period     = 1;
				_Timer.Mode       = DXTimerMode.Periodic;
				_Timer.Resolution = 0;
				_Timer.Tick      += _Timer_Tick;
				_Timer.Start();
			}

			SleepRequest request = null;
			_Lock.Enter();
			if (_Requests.TryGetValue(Thread.CurrentThread.ManagedThreadId, out request)==false)
			{
				request = new SleepRequest();
				request.ThreadID = Thread.CurrentThread.ManagedThreadId;
				_Requests.Add(request.ThreadID, request);
			}
			_Lock.Exit();

			// Wake-up time is in the same units as Ticks plus the requested milliseconds, e.g.
			// Ticks 1000 and ms 5 give 1005.
			request.AwakeTime = DXHelper_Environment.Ticks + ms;

			// The wait is also capped at ms, so the thread resumes even if no tick sets the
			// handle.
			if (request.Handle.WaitOne((int)ms) == false)
			{
				_Lock.Enter();
				request.AwakeTime = 0;
				request.Handle.Reset();
				_Lock.Exit();
			}
			}
		//######################################################################
		private static void _Timer_Tick(object sender, EventArgs e)
		{
			var threadTime = DXHelper_Environment.Ticks;

			_Lock.Enter();

			foreach (var item in _Requests.Values)
			{
				// Zero marks a request as idle, so each request is signalled once per sleep.
				if (item.AwakeTime > 0 && item.AwakeTime <= threadTime)
				{
					item.AwakeTime = 0;
					// AutoReset releases one waiter and then clears itself.
					item.Handle.Set();
				}
			}
			_Lock.Exit();
		}
	}
}
