/*
 * Parallel for-loops built on Task objects that split a range into one contiguous chunk per core
 * and block until all chunks finish, plus the same delayed-action helpers that run through the
 * current scene's scripts. The int and three-argument overloads start fresh tasks with
 * Task.Factory.StartNew on each call. The two-argument overload instead keeps a fixed set of Task
 * objects with TaskStateTwo state and restarts them on every call. Restarting works by writing the
 * Task's private state, scheduler and action fields through reflection until the task reads as
 * Created again, because Task.Start only accepts a task in that state. All overloads share the
 * per-thread _TaskList array, so each one checks its shape before use.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

namespace CyvaNex
{
    public static class DXHelper_TaskReuse
    {
        /// <summary>
        /// Per-thread array shared by the overloads; the two-argument one refills it with its reusable
        /// tasks when another overload has used it.
        /// </summary>
        [ThreadStatic]
        static Task[] _TaskList = null;

        /// <summary>
        /// Thread count used both for splitting the range and for the array size. Changing it makes
        /// the next call rebuild _TaskList.
        /// </summary>
        public static int NCores = Environment.ProcessorCount;

        /// <summary>
        /// Chunking inputs copied into a reused task's state before each start, so the task body
        /// needs no captured variables.
        /// </summary>
        private class TaskState
        {
            public int Delta;
            public int StartInclusive;
            public int EndExlusive;
            public int NThread;
            public int NThreads;
        }

        private class TaskStateOne : TaskState
        {
            public Action<int> Action;
        }
        private class TaskStateTwo : TaskState
        {
            public Action<int, int> Action;
        }

        /// <summary>
        /// Body of every reused task. It recomputes its chunk from the state, with the last chunk
        /// ending at EndExlusive to absorb the division remainder, then calls the user action once
        /// with the bounds.
        /// </summary>
        static void TaskActionTwo(object oState)
        {
            TaskStateTwo State = (TaskStateTwo)oState;
            int _EndExlusive = 0;
            int _nTaskTemp = State.NThread;

            if (_nTaskTemp == (State.NThreads - 1))
            {
                _EndExlusive = State.EndExlusive;
            }
            else
            {
                _EndExlusive = State.StartInclusive + (_nTaskTemp + 1) * State.Delta;
            }

            State.Action(State.StartInclusive + _nTaskTemp * State.Delta, _EndExlusive);
        }

        /// <summary>
        /// Private Task fields looked up once. The two-argument For uses them to return finished
        /// tasks to the Created state.
        /// </summary>
        static FieldInfo Field_m_stateFlags = typeof(Task).GetField("m_stateFlags", BindingFlags.Instance | BindingFlags.NonPublic);
        static FieldInfo Field_m_taskScheduler = typeof(Task).GetField("m_taskScheduler", BindingFlags.Instance | BindingFlags.NonPublic);
        static FieldInfo Field_m_action = typeof(Task).GetField("m_action", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Single cached delegate shared by all reused tasks and written back into m_action when
        /// that field has been cleared.
        /// </summary>
        static Action<object> ActionTwo = new Action<object>(TaskActionTwo);

        public static void For(int startInclusive, int endExlusive, Action<int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            if (_TaskList == null || _TaskList.Length != NCores)
            {
                _TaskList = new Task[NCores];
            }

            //if the number of iterations is less than the limit it returns inmediatelly
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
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

                //Start new Task
                for (int i = 0; i < nThreads; i++)
                {
                    // Each task gets its chunk index as its state object, a boxed int, and
                    // computes its own Delta from the captured arguments.
                    _TaskList[i] = Task.Factory.StartNew(delegate(object state)
                    {
                        int Delta = (endExlusive - startInclusive) / nThreads;
                        int _nTask = (int)state;
                        int _EndExlusive = startInclusive + (_nTask + 1) * Delta;
                        if (_nTask == (nThreads - 1))
                        {
                            _EndExlusive = endExlusive;
                        }

                        for (int j = startInclusive + _nTask * Delta; j < _EndExlusive; j++)
                        {
                            action(j);
                        }
                    },
                    i
                    );
                }
                //Wait;
                if (maxCores == 0)
                {
                    // With maxCores 0, nThreads equals NCores, so every slot holds a task from
                    // this call and WaitAll covers exactly those tasks.
                    Task.WaitAll(_TaskList);
                }
                else
                {
                    // With a cap, only the first nThreads slots were started this call. They are
                    // waited on one by one, then disposed and set to null; a null slot 0 also
                    // makes the two-argument overload rebuild its tasks.
                    for (int i = 0; i < nThreads; i++)
                    {
                        _TaskList[i].Wait();
                        _TaskList[i].Dispose();
                        _TaskList[i] = null;
                    }
                }
            }
        }

        public static void For(int startInclusive, int endExlusive, Action<int, int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            // Rebuilds when slot 0 is empty or holds anything other than a reusable two-argument
            // task. This happens after the int or three-argument overload has run, since their
            // tasks carry a boxed int state.
            if (_TaskList == null || _TaskList.Length != NCores || !(_TaskList[0]?.AsyncState is TaskStateTwo))
            {
                _TaskList = new Task[NCores];
                for (int i = 0; i < NCores; i++)
                {
                    // Tasks are created but not started, and each keeps the same TaskStateTwo
                    // object for its lifetime.
                    _TaskList[i] = new Task(ActionTwo, new TaskStateTwo());
                }
            }

            //if the number of iterations is less than the limit it returns inmediatelly
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
                action(startInclusive, endExlusive);
            }
            else
            {
                int nThreads = NCores;
                if (maxCores > 0)
                {
                    nThreads = Math.Min(NCores, maxCores);
                }

                // Example: 10 items over 4 threads gives Delta 2 and chunks [0,2), [2,4), [4,6),
                // [6,10).
                int Delta = (endExlusive - startInclusive) / nThreads;

                for (int i = 0; i < nThreads; i++)
                {
                    var Task = _TaskList[i];
                    TaskStateTwo State = Task.AsyncState as TaskStateTwo;
                    // The state is overwritten before Start. This relies on the previous call
                    // having waited for this task, so no earlier run is still reading it.
                    State.Action = action;
                    State.Delta = Delta;
                    State.EndExlusive = endExlusive;
                    State.NThread = i;
                    State.NThreads = nThreads;
                    State.StartInclusive = startInclusive;
                    
                    // Task.Start throws unless the task is in the Created state. A task that
                    // already ran is therefore reset by clearing its flags and scheduler and
                    // restoring its action, repeating until all three checks pass.
                    while (Task.Status != TaskStatus.Created || Field_m_action.GetValue(Task) == null || Field_m_taskScheduler.GetValue(Task) != null)
                    {
                        Field_m_stateFlags.SetValue(Task, 0);
                        Field_m_taskScheduler.SetValue(Task, null);
                        Field_m_action.SetValue(Task, ActionTwo);
                    }
                    Task.Start();
                }
                
                //Wait;
                if (maxCores == 0)
                {
                    // When maxCores is 0, all NCores reused tasks were started this call, so
                    // WaitAll waits on exactly them.
                    Task.WaitAll(_TaskList);
                }
                else
                {
                    for (int i = 0; i < nThreads; i++)
                    {
                        // Unlike the other overloads, the tasks here are kept rather than
                        // disposed, so the next call can restart them.
                        _TaskList[i].Wait();
                    }
                }
            }
        }

        public static void For(int startInclusive, int endExlusive, Action<int, int, int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            if (_TaskList == null || _TaskList.Length != NCores)
            {
                _TaskList = new Task[NCores];
            }

            //if the number of iterations is less than the limit it returns inmediatelly
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
                // The inline case passes chunk index 0, matching the first chunk of the parallel
                // path.
                action(startInclusive, endExlusive, 0);
            }
            else
            {
                int nThreads = NCores;
                if (maxCores > 0)
                {
                    nThreads = Math.Min(NCores, maxCores);
                }

                int Delta = (endExlusive - startInclusive) / nThreads;
                for (int i = 0; i < nThreads; i++)
                {
                    // Delta is computed once by the caller and captured. Each task's boxed index
                    // picks its chunk and is passed to the action as the third argument.
                    _TaskList[i] = Task.Factory.StartNew(delegate (object state)
                    {
                        int _EndExlusive = 0;
                        int _nTask = (int)state;
                        if (_nTask == (nThreads - 1))
                        {
                            _EndExlusive = endExlusive;
                        }
                        else
                        {
                            _EndExlusive = startInclusive + (_nTask + 1) * Delta;
                        }
                        action(startInclusive + _nTask * Delta, _EndExlusive, _nTask);
                    },
                    i
                    );
                }
                //Wait;
                if (maxCores == 0)
                {
                    Task.WaitAll(_TaskList);
                }
                else
                {
                    for (int i = 0; i < nThreads; i++)
                    {
                        // Same capped wait as the int overload: each started task is awaited,
                        // disposed and cleared.
                        _TaskList[i].Wait();
                        _TaskList[i].Dispose();
                        _TaskList[i] = null;
                    }
                }
            }
        }
        /// <summary>
        /// The action runs from OnScriptStarted of a script created with delayMs and started on
        /// DXScene.Current.
        /// </summary>
        public static void ExecuteWithDelay(int delayMs, Action action)
        {
            DXScript TimedAction = new DXScript("ACTION_DELAYED_" + new Guid().ToString(), delayMs);
            TimedAction.OnScriptStarted += (s) => { action(); };
            DXScene.Current.StartScript(TimedAction);
        }

        public static void ExecuteWithDelay(string id, int delayMs, Action action)
        {
            // Drops every scene script with a matching ID first, so scheduling again with the same
            // id replaces any matching script still in the list.
            DXScene.Current.Scripts.RemoveAll((s) => { return s.ID == id; });
            DXScript TimedAction = new DXScript(id, delayMs);
            TimedAction.OnScriptStarted += (s) => { action(); };
            DXScene.Current.StartScript(TimedAction);
        }

    }
}
