/*
 * Runs a loop range in parallel on thread-pool work items and blocks until every chunk has
 * finished, and also runs actions after a delay through the current scene's scripts. The range is
 * split into nThreads contiguous chunks of Delta items, with the last chunk taking the remainder.
 * Each work item receives a MyTask from the per-thread _TaskList, which carries its chunk index
 * and an auto-reset event that it signals when done. The caller then waits on those events in
 * order, which makes each For call synchronous. The three For overloads differ only in whether the
 * action gets one index, a chunk's bounds, or the bounds plus the chunk index.
 */
using System;
using System.Linq;
using System.Threading;
using System.Reflection.Emit;

namespace CyvaNex
{
    public static class DXHelper_TaskNew
    {
        /// <summary>
        /// One MyTask per core for each calling thread: calls made from different threads get
        /// separate arrays and wait handles, and calls on the same thread reuse the same slots.
        /// </summary>
        [ThreadStatic]
        static MyTask[] _TaskList = null;

        public static int NCores = Environment.ProcessorCount;

        /// <summary>
        /// Rebuilds the array when it is missing or its length no longer matches NCores, which is a
        /// public writable field. Otherwise the existing handles are kept.
        /// </summary>
        static void InitThreads(int maxCores, int MaxIterations)
        {
            if (_TaskList == null || _TaskList.Length != NCores)
            {
                _TaskList = new MyTask[NCores];
                for (int i = 0; i < NCores; i++)
                {
                    _TaskList[i] = new MyTask();
                    _TaskList[i].NThread = i;
                }
            }
        }

        public static void For(int startInclusive, int endExlusive, Action<int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            InitThreads(maxCores, NCores);
            
            //if the number of iterations is less than the limit it returns inmediatelly
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
                // Runs on the calling thread. With the default threshold of 0, this path is only
                // taken when end is before start, and then it runs no iterations.
                for (int i = startInclusive; i < endExlusive; i++)
                {
                    action(i);
                }
            }
            else
            {

                int nThreads = NCores;
                if (maxCores > 0)
                {
                    nThreads = Math.Min(NCores, maxCores);
                }

                //Reusable threads that can be awaited.
                int Delta = (endExlusive - startInclusive) / nThreads;
                // Delta uses integer division. For example, 10 items over 4 threads gives Delta 2
                // and chunks [0,2), [2,4), [4,6), [6,10). With fewer items than threads, Delta is
                // 0, every chunk but the last is empty, and the last chunk runs the whole range.
                for (int nTask = 0; nTask < nThreads; nTask++)
                {
                    ThreadPool.QueueUserWorkItem((state) => {
                        MyTask ST = state as MyTask;
                        int _nTask = ST.NThread;
                        int _EndExlusive = 0;
                        // The last chunk ends at endExlusive so that the remainder dropped by the
                        // integer division is still covered.
                        if (_nTask == (nThreads - 1))
                        {
                            _EndExlusive = endExlusive;
                        }
                        else
                        {
                            _EndExlusive = startInclusive + (_nTask + 1) * Delta;
                        }
                        for (int i = startInclusive + _nTask * Delta; i < _EndExlusive; i++)
                        {
                            action(i);
                        }

                        // Signals the caller. Because the handle is auto-reset, the wait below
                        // consumes the signal and leaves the handle unsignalled for the next call.
                        ST.WaitHandle.Set();
                    }, _TaskList[nTask]);
                }

                for (int nTask = 0; nTask < nThreads; nTask++)
                {
                    // Blocks until every work item has set its handle. Waiting in index order
                    // works because each handle stays signalled until its own WaitOne.
                    _TaskList[nTask].WaitHandle.WaitOne();
                }
            }
        }

        public static void For(int startInclusive, int endExlusive, Action<int, int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            InitThreads(maxCores, NCores);

            //if the number of iterations is less than the limit it returns inmediatelly
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
                // Below the threshold, the whole range goes to the action as a single chunk on the
                // calling thread.
                action(startInclusive, endExlusive);
            }
            else
            {
                int nThreads = NCores;
                if (maxCores > 0)
                {
                    nThreads = Math.Min(NCores, maxCores);
                }

                //Reusable threads that can be awaited.
                int Delta = (endExlusive - startInclusive) / nThreads;
                for (int nTask = 0; nTask < nThreads; nTask++)
                {
                    ThreadPool.QueueUserWorkItem((state) => {
                        MyTask ST = state as MyTask;
                        int _nTask = ST.NThread;
                        int _EndExlusive = 0;
                        
                        if (_nTask == (nThreads - 1))
                        {
                            _EndExlusive = endExlusive;
                        }
                        else
                        {
                            _EndExlusive = startInclusive + (_nTask + 1) * Delta;
                        }
                        // The action gets its chunk as start inclusive and end exclusive, for
                        // example [4, 6) for chunk 2 of the 10-item example.
                        action(startInclusive + _nTask * Delta, _EndExlusive);
                        
                        ST.WaitHandle.Set();
                    }, _TaskList[nTask]);
                }

                for (int nTask = 0; nTask < nThreads; nTask++)
                {
                    _TaskList[nTask].WaitHandle.WaitOne();
                }
            }
        }

        public static void For(int startInclusive, int endExlusive, Action<int, int, int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            InitThreads(maxCores, NCores);

            //if the number of iterations is less than the limit it returns inmediatelly
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
                // The inline case reports chunk index 0, so the third argument is always in
                // 0..nThreads-1.
                action(startInclusive, endExlusive, 0);
            }
            else
            {
                int nThreads = NCores;
                if (maxCores > 0)
                {
                    nThreads = Math.Min(NCores, maxCores);
                }

                //Reusable threads that can be awaited.
                int Delta = (endExlusive - startInclusive) / nThreads;
                for (int nTask = 0; nTask < nThreads; nTask++)
                {
                    ThreadPool.QueueUserWorkItem((state) => {
                        MyTask ST = state as MyTask;
                        int _nTask = ST.NThread;
                        int _EndExlusive = 0;
                        if (_nTask == (nThreads - 1))
                        {
                            _EndExlusive = endExlusive;
                        }
                        else
                        {
                            _EndExlusive = startInclusive + (_nTask + 1) * Delta;
                        }
                        action(startInclusive + _nTask * Delta, _EndExlusive, _nTask);

                        ST.WaitHandle.Set();
                    }, _TaskList[nTask]);
                }

                for (int nTask = 0; nTask < nThreads; nTask++)
                {
                    _TaskList[nTask].WaitHandle.WaitOne();
                }
            }
        }
        /// <summary>
        /// Per-slot state. NThread is the chunk index, set once when the array is built, and
        /// WaitHandle starts unsignalled.
        /// </summary>
        sealed class MyTask
        {
            public int NThread;
            public EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            
            public MyTask() { }
        }

        /// <summary>
        /// The action runs from the script's OnScriptStarted event. The script is created with
        /// delayMs and handed to DXScene.Current to start.
        /// </summary>
        public static void ExecuteWithDelay(int delayMs, Action action)
        {
            DXScript TimedAction = new DXScript("ACTION_DELAYED_" + new Guid().ToString(), delayMs);
            TimedAction.OnScriptStarted += (s) => { action(); };
            DXScene.Current.StartScript(TimedAction);
        }

        public static void ExecuteWithDelay(string id, int delayMs, Action action)
        {
            // Removes every script in the current scene whose ID equals id before starting the new
            // one, so scheduling again with the same id replaces any matching script still in that
            // list.
            DXScene.Current.Scripts.RemoveAll((s) => { return s.ID == id; });
            DXScript TimedAction = new DXScript(id, delayMs);
            TimedAction.OnScriptStarted += (s) => { action(); };
            DXScene.Current.StartScript(TimedAction);
        }
    }
}
