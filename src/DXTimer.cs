using System;
using System.Diagnostics;
using System.Threading;

namespace CyvaNex
{
	/// <summary>
	/// Periodic or one-shot timer that raises Tick every Period milliseconds on its own background
	/// thread, timed with a Stopwatch. A tick is raised once it is due within Resolution
	/// milliseconds (0 = as close as the thread can wake). A late tick is made up at once, but once
	/// it falls more than a period behind the schedule restarts from now.
	/// </summary>
	public class DXTimer : IDisposable
	{
		private Thread _Thread;
		private volatile bool _Running;

		/// <summary>Milliseconds between ticks.</summary>
		public int Period { get; set; } = 1;
		/// <summary>Milliseconds a tick may be raised early.</summary>
		public int Resolution { get; set; }
		public DXTimerMode Mode { get; set; } = DXTimerMode.Periodic;

		/// <summary>Raised on the timer's thread, not on the caller's.</summary>
		public event EventHandler Tick;

		/// <summary>
		/// Starts the timer; does nothing if it is already running. Throws DXTimerStartException
		/// when the period is below 1 ms or the thread cannot be started.
		/// </summary>
		public void Start()
		{
			if (_Running) return;
			if (Period < 1)
				throw new DXTimerStartException("Unable to start timer: the period must be at least 1 ms.");
			_Running = true;
			try
			{
				_Thread = new Thread(Run) { IsBackground = true, Name = "DXTimer", Priority = ThreadPriority.AboveNormal };
				_Thread.Start();
			}
			catch (Exception ex)
			{
				_Running = false;
				throw new DXTimerStartException("Unable to start timer: " + ex.Message);
			}
		}

		/// <summary>
		/// Stops the timer and waits for a running tick to finish, unless called from a Tick handler.
		/// </summary>
		public void Stop()
		{
			_Running = false;
			var thread = _Thread;
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
			_Thread = null;
		}

		public void Dispose()
		{
			Stop();
		}

		private void Run()
		{
			var sw = Stopwatch.StartNew();
			double next = Period;
			while (_Running)
			{
				double remaining = next - sw.Elapsed.TotalMilliseconds;
				if (remaining > Resolution)
				{
					Thread.Sleep(Math.Max(1, (int)remaining - 1));
					continue;
				}
				Tick?.Invoke(this, EventArgs.Empty);
				if (Mode == DXTimerMode.OneShot)
				{
					_Running = false;
					break;
				}
				next += Period;
				double now = sw.Elapsed.TotalMilliseconds;
				if (now - next > Period) next = now;
			}
		}
	}
}
