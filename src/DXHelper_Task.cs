using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvaNex
{
    public static class DXHelper_Task
    {
        /// <summary>
        /// This is a public static field, so changing it at run time changes the split for every
        /// later call. The task array, though, is sized per thread from its value at that
        /// moment, and made anew when the value has changed since.
        /// </summary>
        public static int NCores = Environment.ProcessorCount;

        /// <summary>
        /// There is one array per calling thread, so calls from separate threads do not overwrite
        /// each other's tasks.
        /// </summary>
        [ThreadStatic]
        private static Task[] _TaskList = null;

        /// <summary>

        /// Replacement for System.Threading.Tasks.Parallel that allows the programmer to specify the maximum number of cores to be used.

        /// </summary>

        ///

        public static void For(int startInclusive, int endExlusive, Action<int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            if (_TaskList == null || _TaskList.Length != NCores) _TaskList = new Task[NCores];
            // When the range is shorter than the threshold, the work runs in order on the calling
            // thread.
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
                if (maxCores > 0) nThreads = Math.Min(NCores, maxCores);
                // Each task gets delta items and the last task also takes the remainder. For 10
                // items on 4 cores, delta is 2 and the tasks cover 2, 2, 2 and 4 items.
                int delta = (endExlusive - startInclusive) / nThreads;
                for (int j = 0; j < nThreads; j++) //Bucle para procesar los elementos asignados a los threads
                {
                    _TaskList[j] = Task.Factory.StartNew(delegate(object state)
                        {
                            int threadIndex = (int)state;
                            var tToIndexExclusive = startInclusive + (threadIndex + 1) * delta;
                            if (threadIndex == nThreads - 1)                                      //Si es el último thread compruebo si tiene que procesar elementos hasta toIndex ó ígual pero con módulo
                            {
                                tToIndexExclusive = endExlusive;                                           //Establezco el número de elementos que tendrá que procesar el thread
                            }
                            for (int n = startInclusive + threadIndex * delta; n < tToIndexExclusive; n++)
                            {
                                action(n);
                            }
                            return;
                        }, j);                                                              //Fin del código de los threads
                }
                //----------------- FIN BLOQUE THREADS 1
                if (maxCores == 0) Task.WaitAll(_TaskList);
                else
                {
                    // Only the first nThreads slots were filled, so only those are waited on. They
                    // are then cleared so a later call does not find old tasks in them.
                    for (int i = 0; i < nThreads; i++)
                    {
                        _TaskList[i].Wait();
                        _TaskList[i].Dispose();
                        _TaskList[i] = null;
                    }
                }
            }
        }

        /// <summary>

        /// Replacement for System.Threading.Tasks.Parallel that allows the programmer to specify the maximum number of cores to be used.

        /// </summary>

        /// 

        public static void For(int startInclusive, int endExlusive, Action<int, int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            if (_TaskList == null || _TaskList.Length != NCores) _TaskList = new Task[NCores];
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
                // When the range is below the threshold, the whole range is handed to the action
                // in a single call.
                action(startInclusive, endExlusive);
            }
            else
            {
                int nThreads = NCores;
                if (maxCores > 0) nThreads = Math.Min(NCores, maxCores);
                int delta = (endExlusive - startInclusive) / nThreads;
                for (int j = 0; j < nThreads; j++) //Bucle para procesar los elementos asignados a los threads
                {
                    _TaskList[j] = Task.Factory.StartNew(delegate(object state)
                        {
                            int tToIndexExclusive = 0;
                            int threadIndex = (int)state;
                            if (threadIndex == nThreads - 1)                                      //Si es el último thread compruebo si tiene que procesar elementos hasta toIndex ó ígual pero con módulo
                            {
                                tToIndexExclusive = endExlusive;                                           //Establezco el número de elementos que tendrá que procesar el thread
                            }
                            else
                            {
                                tToIndexExclusive = startInclusive + (threadIndex + 1) * delta;
                            }
                            action(startInclusive + threadIndex * delta, tToIndexExclusive);

                        }, j);                                                              //Fin del código de los threads
                }
                //----------------- FIN BLOQUE THREADS 1
                if (maxCores == 0) Task.WaitAll(_TaskList);
                else
                {
                    for (int i = 0; i < nThreads; i++)
                    {
                        _TaskList[i].Wait();
                        _TaskList[i].Dispose();
                        _TaskList[i] = null;
                    }
                }
            }
        }

        /// <summary>

        /// Replacement for System.Threading.Tasks.Parallel that allows the programmer to specify the maximum number of cores to be used.

        /// </summary>

        /// 

        public static void For(int startInclusive, int endExlusive, Action<int, int, int> action, int minIterationsForConcurrency = 0, int maxCores = 0)
        {
            if (_TaskList == null || _TaskList.Length != NCores) _TaskList = new Task[NCores];
            if ((endExlusive - startInclusive) < minIterationsForConcurrency)
            {
                // The single call on the calling thread is given slot index 0.
                action(startInclusive, endExlusive, 0);
            }
            else
            {
                int nThreads = NCores;
                if (maxCores > 0) nThreads = Math.Min(NCores, maxCores);
                int delta = (endExlusive - startInclusive) / nThreads;
                for (int j = 0; j < nThreads; j++) //Bucle para procesar los elementos asignados a los threads
                {
                    _TaskList[j] = Task.Factory.StartNew(delegate(object state)
                    {
                        int tToIndexExclusive = 0;
                        int threadIndex = (int)state;
                        if (threadIndex == nThreads - 1)                                      //Si es el último thread compruebo si tiene que procesar elementos hasta toIndex ó ígual pero con módulo
                        {
                            tToIndexExclusive = endExlusive;                                           //Establezco el número de elementos que tendrá que procesar el thread
                        }
                        else
                        {
                            tToIndexExclusive = startInclusive + (threadIndex + 1) * delta;
                        }
                        // The third argument is the task's slot index, from 0 to nThreads-1. The
                        // action can use it to pick per-slot scratch data.
                        action(startInclusive + threadIndex * delta, tToIndexExclusive, threadIndex);

                    }, j);                                                              //Fin del código de los threads
                }
                //----------------- FIN BLOQUE THREADS 1
                if (maxCores == 0) Task.WaitAll(_TaskList);
                else
                {
                    for (int i = 0; i < nThreads; i++)
                    {
                        _TaskList[i].Wait();
                        _TaskList[i].Dispose();
                        _TaskList[i] = null;
                    }
                }
            }
        }

        public static void ExecuteWithDelay(int delayMs, Action action)
        {
            // new Guid() is the all-zero Guid, not Guid.NewGuid, so every call builds the same id.
            var id = "ACTION_DELAYED_" + new Guid().ToString();
            var scrDelay = new DXScript(id, delayMs);
            scrDelay.OnScriptStarted += (s) =>
            {
                action();
            };
            // The script is started at the start of the next frame, not right away.
            DXGame.Current.InvokeOnStartFrame(() =>
            {
                DXScene.Current.StartScript(scrDelay);
            });
        }

        public static void ExecuteWithDelay(string id, int delayMs, Action action)
        {
            var scrDelay = new DXScript(id, delayMs);
            scrDelay.OnScriptStarted += (s) =>
                {
                    action();
                };
            DXGame.Current.InvokeOnStartFrame(() =>
            {
                // Any earlier script with this id, started in an earlier frame or this one, is
                // removed first, so repeated calls restart the delay instead of stacking up.
                DXScene.Current.Scripts.RemoveAll(s => s.ID == id);
                DXScene.Current.StartScript(scrDelay);
            });

        }

        static DXSimpleLock _LockActionsExecuted = new DXSimpleLock();
        /// <summary>
        /// Keys are delegate instances compared by delegate equality, so a lambda made anew on each
        /// call may count as a different key every time.
        /// </summary>
        static Dictionary<Action, int> _ActionsExecuted = new Dictionary<Action, int>();
        public static void ExecuteOnlyAfterTime(Action action, int time)
        {
            int lastTimeExecution = 0;
            _LockActionsExecuted.Enter();
            if (!_ActionsExecuted.TryGetValue(action, out lastTimeExecution))
            {
                lastTimeExecution = 0;

                //Execute action
                _ActionsExecuted.Add(action, DXScene.Current.VirtualTimeInt);
                // The lock is released before the first call, so the action can run without
                // holding it.
                _LockActionsExecuted.Exit();
                action.Invoke();
            }
            else
            {
                // The action runs again only once more than time virtual-time units have passed
                // since its last recorded run. The lock is released before it is invoked.
                if (DXScene.Current.VirtualTimeInt > (lastTimeExecution + time))
                {
                    //Execute action
                    _ActionsExecuted[action] = DXScene.Current.VirtualTimeInt;
                    _LockActionsExecuted.Exit();
                    action.Invoke();
                }
                else _LockActionsExecuted.Exit();
            }
        }
    }

}
