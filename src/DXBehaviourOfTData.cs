/*
 * Builds behaviour trees from DXNode<TData> and runs one tick of them against an agent's TData.
 * The static builders copy the nodes they are given and wrap them in a composite or decorator. Its
 * OnExecute treats data.CurrentNode as itself and reaches its children through _Children, while
 * OnOpen and OnClose create and discard the entries it keeps in data (NodeStates,
 * MemCompositorCurrentChild, StartingTimeNodes, the wait fields). The static Run evaluates the
 * root, or resumes at a fixed node after trying higher-priority fixed nodes, and then closes the
 * open nodes that did not report running. MaxConcurrent shares a static counter table across
 * agents under a lock.
 */
namespace CyvaNex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Behavior Tree for AI.
    /// </summary>
    public abstract class DXBehaviour<TData> : DXBehaviour where TData : DXBehaviourData, new()
    {
        /// <summary>
        /// Agent state handed to every node on each tick; the Data setter replaces it as a whole.
        /// </summary>
        private TData _Data = new TData();
        private bool _FirstRun = true;
        /// <summary>
        /// Lock object for MaxConcurrent's shared counters; as a static of a generic class, there
        /// is one per TData type.
        /// </summary>
        static object Sync = new object();

        /// <summary>
        /// Shared leaf nodes with fixed outcomes; NotImplemented throws whenever it is executed.
        /// The builders below copy any node they are given, so these instances can appear in many
        /// trees.
        /// </summary>
        public static DXNode<TData> NotImplemented = new DXNode<TData>("NotImplemented", d => { throw new NotImplementedException(); });
        public static DXNode<TData> Fail           = new DXNode<TData>("Fail", d => { return IARes.Fail; });
        public static DXNode<TData> Success        = new DXNode<TData>("Success", d => { return IARes.Success; });
        public static DXNode<TData> Running        = new DXNode<TData>("Running", d => { return IARes.Running; });

        /// <summary>
        /// Reports Success after the break, so a sequence containing it goes on to its next child.
        /// </summary>
        public static DXNode<TData> DebugBreak     = new DXNode<TData>("DebugBreak", d =>
        {
            System.Diagnostics.Debugger.Break();
            return IARes.Success;
        });


        /// <summary>
        /// Backing field for GlobalRandom; ThreadStatic gives each thread its own value, which
        /// starts as null on every thread.
        /// </summary>
        [ThreadStatic]
        public static DXRandom _GlobalRandom = null;

        /// <summary>
        /// Tree that the instance Run evaluates on each call; each concrete behaviour supplies it.
        /// </summary>
        public abstract DXNode<TData> Root
        {
            get;
        }

        public static DXNode<TData> New(string name, DXNode<TData> node)
        {
            return new DXNode<TData>(name, node);
        }

        public static DXNode<TData> New(string name, Func<TData, IARes> onExecute)
        {
            return new DXNode<TData>(name, onExecute);
        }

        /// <summary>
        /// OnOpen and OnClose are the per-node setup and teardown callbacks that the builders below
        /// use to keep state in the data.
        /// </summary>
        public static DXNode<TData> New(string name, Func<TData, IARes> onExecute, Action<TData> OnOpen, Action<TData> OnClose)
        {
            return new DXNode<TData>(name, onExecute, OnOpen, OnClose);
        }

        public static DXRandom GlobalRandom
        {
            get
            {
                // do not use static initializer because of ThreadStatic attribute
                if (_GlobalRandom == null)
                    _GlobalRandom = new DXRandom();
                return _GlobalRandom;
            }
        }

        /// <summary>
        /// Runs one tick of evaluation. When a fixed node is set, it is resumed instead of the
        /// root. Afterwards every id in OpenNodes that is not in RunningNodes is closed, and
        /// RunningNodes is emptied. The result is whatever the evaluated node returned.
        /// </summary>
        public static IARes Run(DXNode<TData> root, TData data)
        {
            IARes result;
            if (data.CurrentFixedNode != null)
            {
                // EJECUTAR NODOS QUE TIENEN MAYOR PRIORIDAD QUE ESTE NODO
                DXNode<TData> currentFixedNode = data.CurrentFixedNode as DXNode<TData>;
                // Only fixed nodes among those ranked above the current one are tried, in the
                // listed order. The first one that returns Success or Running closes the current
                // fixed node, and its result becomes the tick's result. Returning here skips the
                // close pass and the RunningNodes reset below.
                foreach (DXNode<TData> node in (data.CurrentFixedNode as DXNode<TData>).NodesWithHigherPriority.Where(node => node.IsFixed))
                {
                    result = node.Evaluate(data);
                    if (result != IARes.Fail)
                    {
                        currentFixedNode.Close(data);
                        return result;
                    }
                }

                // ejecutar nodo fixed y volver a empezar desde root
                data.CurrentFixedNode = currentFixedNode;
                result = currentFixedNode.Evaluate(data);
            }
            else
            {
                result = root.Evaluate(data);
            }

            // Ids to close are first gathered in the reusable _TempList, because the closing loop
            // calls Remove on OpenNodes and so cannot enumerate OpenNodes while it does so.
            data._TempList.Clear();
            foreach (uint id in data.OpenNodes)
            {
                if (!data.RunningNodes.Contains(id))
                {
                    // This nodes is open but weren't runnings, close it in reserve order
                    data._TempList.Add(id);
                }
            }

            int n = data._TempList.Count - 1;
            // Walks the list backwards so that nodes later in OpenNodes close before earlier ones.
            for (int i = n; i >= 0; i--)
            {
                // close all non-runnings nodes
                uint id = data._TempList[i];
                // With no debugger attached, any exception from the lookup or from Close is
                // swallowed and the id is still removed below. With a debugger attached, the
                // exception propagates and the id stays in OpenNodes.
                try
                {
                    (DXNode.DicNodeByID[id] as DXNode<TData>).Close(data);
                }
                catch when (!DXGame.IsDebuggerAttached)
                {
                }
                data.OpenNodes.Remove(id);
            }

            // Emptied so that nodes which reported running this tick are not spared from closing
            // on the next tick.
            data.RunningNodes.Clear();

            return result;
        }

        public TData Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        public string OpenNodesDescription
        {
            // Open node ids joined with a comma and a space, for example "4, 9, 15".
            get { return _Data.OpenNodes.ToFullString(", "); }
        }

        /// <summary>
        /// Calls Data.Init before each evaluation of Root through the static Run, so the same Data
        /// instance is reused across ticks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual IARes Run()
        {
            Data.Init();
            if (_FirstRun)
            {
                _FirstRun = false;
            }
            return Run(Root, Data);
        }

        public DXBehaviour()
        {
            _FirstRun = true;
        }

        private static DXNode<TData>[] CreateNewNodes(params DXNode<TData>[] nodes)
        {
            // ToArray only supplies an array of the right length. Each slot is then overwritten
            // with a copy from the DXNode copy constructor, so the caller's own nodes never become
            // children here.
            DXNode<TData>[] newNodes = nodes.ToArray();
            for (int i = 0; i < newNodes.Length; i++)
            {
                newNodes[i] = new DXNode<TData>(nodes[i]);
            }
            return newNodes;
        }

        public static DXNode<TData> Rand(float factor)
        {
            // Draws again on every execution and keeps no state. With factor 0.3, a draw of 0.25
            // gives Success and a draw of 0.4 gives Fail. It uses DXRandom.Global, not the
            // per-thread GlobalRandom.
            return new DXNode<TData>("Rand", data =>
            {
                return factor > DXRandom.Global.NextFloat() ? IARes.Success : IARes.Fail;
            });
        }

        /// <summary>
        /// Picks one child when opened and keeps that choice while the node stays open. A child
        /// that returns Running is therefore resumed on later ticks instead of a new pick being
        /// made. The index is kept in NodeStates under this node.
        /// </summary>
        public static DXNode<TData> Random(params DXNode<TData>[] nodes)
        {
            nodes = CreateNewNodes(nodes);

            DXNode<TData> node = new DXNode<TData>
            (
                "Random",
                data =>
                {
                    int nNode = (int)data.NodeStates[data.CurrentNode];
                    DXNode<TData> selected = (data.CurrentNode as DXNode<TData>)._Children[nNode];
                    return selected.Evaluate(data);
                },
                data =>
                {
                    // Uniform pick over the child count, stored as this node's state for the
                    // execute callback to read.
                    int nNode = GlobalRandom.Next((data.CurrentNode as DXNode<TData>)._Children.Count);
                    data.SetCurrentNodeState(nNode);
                },
                data =>
                {
                }
            );
            node.AddChildren(nodes);
            return node;
        }

        public static DXNode<TData> RandomWithWeights(int wNode1, DXNode<TData> node1, int wNode2, DXNode<TData> node2)
        {
            DXNode<TData>[] newNodes = CreateNewNodes(node1, node2);
            DXNode<TData> newRoot = new DXNode<TData>
            (
                "RandomWithWeights",
                // ON EXECUTE
                data =>
                {
                    int nNode;
                    // Reads the index chosen in OnOpen; if that fails, the error is logged
                    // together with the expression and rethrown.
                    try
                    {
                        nNode = (int)data.NodeStates[data.CurrentNode];
                    }
                    catch (Exception ex)
                    {
                        DXLog.Write("RandomWithWeights:nNode = (int)data.NodeStates[data.CurrentNode];", ex);
                        throw ex;
                    }

                    List<DXNode<TData>> children = (data.CurrentNode as DXNode<TData>)._Children;
                    // With no children the node fails instead of indexing.
                    if (children == null || children.Count == 0)
                    {
                        // system not defined, return error
                        return IARes.Fail;
                    }

                    // Clamps the stored index to the last child; for example, a stored 1 with only
                    // one child selects child 0.
                    nNode = Math.Min(children.Count - 1, nNode);
                    return children[nNode].Evaluate(data);
                },
                // ON OPEN
                data =>
                {
                    // Weighted pick: a draw below wNode1 selects child 0, and any other draw
                    // selects child 1. With weights 3 and 1, a draw of 2 selects child 0 and a
                    // draw of 3 selects child 1.
                    if (GlobalRandom.Next(wNode1 + wNode2) < wNode1)
                        data.SetCurrentNodeState(0);
                    else
                        data.SetCurrentNodeState(1);
                },
                // ON CLOSE
                data =>
                {
                }
            );
            newRoot.AddChildren(newNodes);
            return newRoot;
        }

        // random with 3 nodes
        public static DXNode<TData> RandomWithWeights(int wNode1, DXNode<TData> node1, int wNode2, DXNode<TData> node2, int wNode3, DXNode<TData> node3)
        {
            DXNode<TData>[] newNodes = CreateNewNodes(node1, node2, node3);
            DXNode<TData> newRoot = new DXNode<TData>
            (
                "RandomWithWeights",
                // ON EXECUTE
                data =>
                {
                    int nNode;
                    try
                    {
                        nNode = (int)data.NodeStates[data.CurrentNode];
                    }
                    catch (Exception ex)
                    {
                        DXLog.Write("RandomWithWeights:nNode = (int)data.NodeStates[data.CurrentNode];", ex);
                        throw ex;
                    }

                    List<DXNode<TData>> children = (data.CurrentNode as DXNode<TData>)._Children;
                    if (children == null || children.Count == 0)
                    {
                        // system not defined, return error
                        return IARes.Fail;
                    }
                    nNode = Math.Min(children.Count - 1, nNode);
                    return children[nNode].Evaluate(data);
                },
                // ON OPEN
                data =>
                {
                    // Cumulative thresholds: with weights 2, 3 and 5, a draw of 1 selects child 0,
                    // a draw of 4 selects child 1 (below 2+3), and a draw of 7 selects child 2.
                    int n = GlobalRandom.Next(wNode1 + wNode2 + wNode3);
                    if (n < wNode1)
                        data.SetCurrentNodeState(0);
                    else if (n < wNode2 + wNode1)
                        data.SetCurrentNodeState(1);
                    else
                        data.SetCurrentNodeState(2);
                },
                // ON CLOSE
                data =>
                {
                }
            );
            newRoot.AddChildren(newNodes);
            return newRoot;
        }

        // random with 4 nodes
        public static DXNode<TData> RandomWithWeights(int wNode1, DXNode<TData> node1, int wNode2, DXNode<TData> node2, int wNode3, DXNode<TData> node3, int wNode4, DXNode<TData> node4)
        {
            DXNode<TData>[] newNodes = CreateNewNodes(node1, node2, node3, node4);
            DXNode<TData> newRoot = new DXNode<TData>
            (
                "RandomWithWeights",
                // ON EXECUTE
                data =>
                {
                    int nNode;
                    try
                    {
                        nNode = (int)data.NodeStates[data.CurrentNode];
                    }
                    catch (Exception ex)
                    {
                        DXLog.Write("RandomWithWeights:nNode = (int)data.NodeStates[data.CurrentNode];", ex);
                        throw ex;
                    }


                    List<DXNode<TData>> children = (data.CurrentNode as DXNode<TData>)._Children;
                    if (children == null || children.Count == 0)
                    {
                        // system not defined, return error
                        return IARes.Fail;
                    }


                    nNode = Math.Min(children.Count - 1, nNode);
                    return children[nNode].Evaluate(data);
                },
                // ON OPEN
                data =>
                {
                    // Same cumulative scheme over four weights. With weights 1, 1, 1, 1, a draw of
                    // 2 fails the first two tests and passes the third, selecting child 2.
                    int n = GlobalRandom.Next(wNode1 + wNode2 + wNode3 + wNode4);
                    if (n < wNode1)
                        data.SetCurrentNodeState(0);
                    else if (n < wNode2 + wNode1)
                        data.SetCurrentNodeState(1);
                    else if (n < wNode3 + wNode2 + wNode1)
                        data.SetCurrentNodeState(2);
                    else
                        data.SetCurrentNodeState(3);
                },
                // ON CLOSE
                data =>
                {
                }
            );
            newRoot.AddChildren(newNodes);

            return newRoot;
        }

        public static DXNode<TData> FullSequence(params DXNode<TData>[] nodes)
        {
            // and forget about memory
            nodes = CreateNewNodes(nodes);
            // Restarts from the first child on each tick. The first result other than Success,
            // whether Running or Fail, is returned at once. Success needs every child to succeed,
            // and no children also yields Success. The node's name lists its children's names.
            DXNode<TData> sequence = new DXNode<TData>("FullSequence (" + nodes.Select(n => n.Name).ToFullString(", ") + ")")
            {
                OnExecute = data =>
                {
                    foreach (DXNode<TData> node in (data.CurrentNode as DXNode<TData>)._Children)
                    {
                        IARes result = node.Evaluate(data);
                        if (result != IARes.Success)
                            return result;
                    }
                    return IARes.Success;
                }
            };
            sequence.AddChildren(nodes);
            return sequence;
        }

        public static DXNode<TData> MemSequence(params DXNode<TData>[] nodes)
        {
            nodes = CreateNewNodes(nodes);
            DXNode<TData> sequence = new DXNode<TData>("MemSequence (" + nodes.Select(n => n.Name).ToFullString(", ") + ")")
            {
                OnExecute = data =>
                {
                    DXNode<TData> self = (data.CurrentNode as DXNode<TData>);
                    // Resumes at the saved cursor, so children that already succeeded are not run
                    // again. With children A, B and C, if A succeeds and B runs, the cursor is set
                    // to 1 and Running is returned; the next tick starts at B.
                    int i = data.MemCompositorCurrentChild[data.CurrentNode];
                    List<DXNode<TData>> children = self._Children;
                    for (; i < children.Count; i++)
                    {
                        IARes result = children[i].Evaluate(data);
                        // Any result that is neither Success nor Running counts as failure. The
                        // cursor goes back to 0 only through OnOpen, not when the sequence
                        // finishes.
                        if (result != IARes.Success)
                        {
                            if (result == IARes.Running)
                            {
                                // start at same point on next execution
                                data.MemCompositorCurrentChild[self] = i;
                                return IARes.Running;
                            }
                            else
                            {
                                return IARes.Fail;
                            }
                        }
                    }
                    return IARes.Success;
                },
                OnOpen = data =>
                {
                    // This composite node finalized with success or with fail, so reset cursor
                    data.MemCompositorCurrentChild[data.CurrentNode] = 0;
                }
            };
            sequence.AddChildren(nodes);
            return sequence;
        }

        public static DXNode<TData> FullSelector(params DXNode<TData>[] nodes)
        {
            // no need to save state, start from begining in each evaluation
            nodes = CreateNewNodes(nodes);
            DXNode<TData> sel = new DXNode<TData>("FullSelector (" + nodes.Select(n => n.Name).ToFullString(", ") + ")",
                data =>
                {
                    // Keeps nothing between ticks: the first child that does not fail decides the
                    // result. If all children fail, or there are none, the result is Fail.
                    List<DXNode<TData>> children = (data.CurrentNode as DXNode<TData>)._Children;
                    for (int i = 0; i < children.Count; i++)
                    {
                        IARes result = children[i].Evaluate(data);
                        if (result != IARes.Fail)
                        {
                            return result;
                        }
                    }

                    return IARes.Fail;
                }
            );
            sel.AddChildren(nodes);
            return sel;
        }

        /// <summary>
        /// Node want to be executed again
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        public static DXNode<TData> MemSelector(params DXNode<TData>[] nodes)
        {
            nodes = CreateNewNodes(nodes);
            DXNode<TData> sel = new DXNode<TData>("MemSelector (" + nodes.Select(n => n.Name).ToFullString(", ") + ")")
            {
                OnExecute = data =>
                {
                    DXNode<TData> self = (data.CurrentNode as DXNode<TData>);
                    // Resumes at the saved cursor. A failing child moves on to the next one,
                    // Success ends the selector at once, and Running saves the position so the
                    // same child is evaluated first on the next tick. Once past the last child,
                    // the result is Fail.
                    int i = data.MemCompositorCurrentChild[data.CurrentNode];
                    List<DXNode<TData>> children = self._Children;
                    for (; i < children.Count; i++)
                    {
                        IARes result = children[i].Evaluate(data);
                        if (result == IARes.Success)
                        {
                            return IARes.Success;
                        }
                        else if (result == IARes.Running)
                        {
                            // start at same point on next execution
                            data.MemCompositorCurrentChild[self] = i;
                            return IARes.Running;
                        }
                    }
                    return IARes.Fail;
                },
                OnOpen = data =>
                {
                    // This composite node finalized with success or with fail, so reset cursor
                    data.MemCompositorCurrentChild[data.CurrentNode] = 0;
                }
            };
            sel.AddChildren(nodes);
            return sel;
        }

        // Todas las acciones en paralelo, tiene que tener estado (si esta marcado o no), porque necesita reentrada si no acaban todos
        public static DXNode<TData> ParallelSequence(params DXNode<TData>[] nodes)
        {
            nodes = CreateNewNodes(nodes);

            DXNode<TData> parallel = new DXNode<TData>("ParallelSequence")
            {
                OnExecute = data =>
                {
                    IARes finalResult = IARes.Success;
                    int i = -1;

                    // Bit i of the int state marks child i as already succeeded, so later ticks
                    // skip it; the int holds one bit per child for the first 32 children. With
                    // three children, if A succeeds, B runs and C succeeds, flags becomes 5 and
                    // the result is Running; the next tick evaluates only B.
                    int flags = data.GetCurrentNodeStateAsInt();
                    foreach (DXNode<TData> node in (data.CurrentNode as DXNode<TData>)._Children)
                    {
                        i++;
                        int flag = 1 << i;
                        if ((flags & flag) == flag)
                        {
                            // action saved in memory as processed, skip
                            continue;
                        }

                        IARes result = node.Evaluate(data);
                        if (result == IARes.Fail)
                        {
                            // A single failure closes every child, including ones still running,
                            // and fails the whole node.
                            foreach (DXNode<TData> node2 in (data.CurrentNode as DXNode<TData>)._Children)
                                node2.CloseRecursively(data);
                            return IARes.Fail;
                        }
                        else if (result == IARes.Success)
                        {
                            // Adding the flag is the same as setting the bit, because the skip
                            // test above guarantees the bit was clear.
                            flags += flag;
                            data.SetCurrentNodeState(flags);
                        }
                        else if (result == IARes.Running)
                        {
                            // Keeps going so the remaining children are still evaluated this tick.
                            finalResult = IARes.Running;
                        }
                    }
                    return finalResult;
                },

                OnOpen = data =>
                {
                    data.SetCurrentNodeState(0); // initialize memorized array
                }
            };
            parallel.AddChildren(nodes);
            return parallel;
        }

        // Igual pero una vez que se ejecuta ya ha terminado
        public static DXNode<TData> ParallelSelector(params DXNode<TData>[] nodes)
        {
            nodes = CreateNewNodes(nodes);

            DXNode<TData> parallel = new DXNode<TData>("ParallelSelector")
            {
                OnExecute = data =>
                {
                    // Runs children in order and keeps no memory. The first Success ends the node
                    // at once and skips later children this tick. Otherwise any Running makes the
                    // result Running, and only all children failing, or none at all, gives Fail.
                    IARes finalResult = IARes.Fail;

                    foreach (DXNode<TData> node in (data.CurrentNode as DXNode<TData>)._Children)
                    {
                        IARes result = node.Evaluate(data);
                        if (result != IARes.Fail)
                        {
                            if (result == IARes.Success)
                            {
                                return IARes.Success;
                            }
                            else if (result == IARes.Running)
                            {
                                finalResult = IARes.Running;
                            }
                        }
                    }
                    return finalResult;
                }
            };
            parallel.AddChildren(nodes);
            return parallel;
        }

        public static DXNode<TData> UntilSuccess(DXNode<TData> f)
        {
            // create new node to avoid two nodes sharing one child (two opens)
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("UntilSuccess",
                data =>
                {
                    // A failing or running child is turned into Running, so the child is tried
                    // again on later ticks until it succeeds.
                    IARes result = (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                    if (result != IARes.Success)
                    {
                        return IARes.Running;
                    }
                    return IARes.Success;
                }
            );
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> UntilFail(DXNode<TData> f)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("UntilFail",
                data =>
                {
                    // Mirror of UntilSuccess: the child's failure is reported as Success, and any
                    // other result keeps the node Running.
                    IARes result = (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                    if (result != IARes.Fail)
                    {
                        return IARes.Running;
                    }
                    return IARes.Success;
                }
            );
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> Repeat(DXNode<TData> f, int nTimes = 0)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("Repeat",
                data =>
                {
                    // The count is local, so repetitions restart at zero on every tick, and both
                    // Success and Fail count as a repetition. With nTimes 5, the child runs five
                    // times within one tick and the node succeeds. With nTimes 0, the loop ends
                    // only when the child returns something other than Success or Fail.
                    int count = 0;
                    IARes result;
                    while (true)
                    {
                        if (nTimes > 0 && count >= nTimes)
                        {
                            return IARes.Success;
                        }

                        result = (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                        if (result != IARes.Success && result != IARes.Fail)
                        {
                            return result; // running
                        }
                        count++;
                    }
                }
            );
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> Wait()
        {
            return new DXNode<TData>
            (
                "Wait",
                data =>
                {
                    // Uses whatever WaitDuration the data already holds; a zero or negative
                    // duration succeeds at once without reading WaitStart.
                    if (data.WaitDuration <= 0)
                    {
                        // no wait
                        return IARes.Success;
                    }

                    // WaitStart is set when this node opens. For example, if it opened at GameTime
                    // 1000 with WaitDuration 500, the node stays Running until GameTime reaches
                    // 1500.
                    if (DXGame.Current.GameTime < data.WaitStart.Value + data.WaitDuration)
                    {
                        return IARes.Running;
                    }
                    return IARes.Success;
                },
                data =>
                {
                    // WaitStart and WaitDuration are single fields on the agent data, so they hold
                    // the values set by whichever Wait node opened last.
                    data.WaitStart = DXGame.Current.GameTime;
                },
                data =>
                {
                }
            );
        }

        public static DXNode<TData> Wait(int ms)
        {
            return new DXNode<TData>
            (
                "Wait",
                data =>
                {
                    if (DXGame.Current.GameTime < data.WaitStart.Value + data.WaitDuration)
                    {
                        return IARes.Running;
                    }
                    return IARes.Success;
                },
                data =>
                {
                    // Both the start and the length are recorded on each opening, so reopening the
                    // node restarts the full wait.
                    data.WaitStart = DXGame.Current.GameTime;
                    data.WaitDuration = ms;
                },
                data =>
                {
                }
            );
        }

        public static DXNode<TData> Wait(int min, int max)
        {
            return new DXNode<TData>("Wait",
                data =>
                {
                    if (DXGame.Current.GameTime < data.WaitStart.Value + data.WaitDuration)
                    {
                        return IARes.Running;
                    }
                    return IARes.Success;
                },
                data =>
                {
                    data.WaitStart = DXGame.Current.GameTime;
                    // A new random duration between min and max is drawn each time the node opens,
                    // not on each tick.
                    data.WaitDuration = GlobalRandom.Next(min, max);
                },
                data =>
                {
                }
            );
        }

        public static DXNode<TData> WaitSeconds(int ms)
        {
            // Multiplies by 1000 before delegating, so 3 becomes Wait(3000).
            return Wait(ms * 1000);
        }

        public static DXNode<TData> WaitSeconds(int min, int max)
        {
            // Both bounds are scaled by 1000 before the random draw.
            return Wait(min * 1000, max * 1000);
        }

        public static DXNode<TData> MaxConcurrent(string id, int maxAtSameTime, DXNode<TData> f)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("MaxConcurrent");
            node.OnExecute = data =>
            {
                // The child is evaluated while Sync is held, so other threads' MaxConcurrent
                // callbacks on the same lock wait for it. With maxAtSameTime 2 and the id counted
                // 3 times, every execution under that id fails until a close brings the count back
                // to 2.
                lock (Sync)
                {
                    // The id is added on open and removed when the count drops to zero, so a
                    // missing id here means the node is not open. An agent that opened it beyond
                    // maxAtSameTime fails, and its close gives the count back.
                    if (!DXBehaviourData.ConcurrentNodesUse.ContainsKey(id) || DXBehaviourData.ConcurrentNodesUse[id] > maxAtSameTime)
                    {
                        return IARes.Fail;
                    }

                    return (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                }
            };
            node.OnOpen = data =>
            {
                // Counts this opening under the id, first creating the entry at 0 if it is absent.
                lock (Sync)
                {
                    if (!DXBehaviourData.ConcurrentNodesUse.ContainsKey(id))
                    {
                        DXBehaviourData.ConcurrentNodesUse.Add(id, 0);
                    }
                    DXBehaviourData.ConcurrentNodesUse[id]++;
                }
            };
            node.OnClose = data =>
            {
                lock (Sync)
                {
                    // Gives back this opening's count and drops the entry when it reaches zero, so
                    // a later OnOpen starts again from 0.
                    DXBehaviourData.ConcurrentNodesUse[id]--;
                    if (DXBehaviourData.ConcurrentNodesUse[id] <= 0)
                        DXBehaviourData.ConcurrentNodesUse.Remove(id);
                }
            };
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> MaxTime(int maxTime, DXNode<TData> f)
        {
            f = new DXNode<TData>(f);

            DXNode<TData> node = new DXNode<TData>("MaxTime");
            node.OnExecute = data =>
            {
                // Checked before the child on each tick. If the node opened at 2000 with maxTime
                // 500, the child runs through GameTime 2500 and the node fails at any later time.
                if (DXGame.Current.GameTime > data.StartingTimeNodes[data.CurrentNode] + maxTime)
                {
                    return IARes.Fail;
                }
                return (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
            };
            node.OnOpen = data =>
            {
                // The start time is keyed by this node and removed in OnClose, so each opening
                // starts a fresh limit.
                data.StartingTimeNodes.Add(data.CurrentNode, (int)DXGame.Current.GameTime);
            };
            node.OnClose = data =>
            {
                data.StartingTimeNodes.Remove(data.CurrentNode);
            };
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> Fixed(DXNode<TData> f)
        {
            f = new DXNode<TData>(f);

            // IsFixed makes this node a candidate in Run's higher-priority scan.
            DXNode<TData> node = new DXNode<TData>("Fixed") { IsFixed = true };
            node.OnExecute = data =>
            {
                return (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
            };
            // While CurrentFixedNode points here, the static Run resumes at this node instead of
            // at the root.
            node.OnOpen = data =>
            {
                // set as fixed
                data.CurrentFixedNode = data.CurrentNode;
            };
            node.OnClose = data =>
            {
                // Cleared only if it still points at this node, so closing this node does not drop
                // a different fixed node that has since taken over.
                if (data.CurrentFixedNode == data.CurrentNode) data.CurrentFixedNode = null;
            };
            node.AddChild(f);
            return node;
        }

        // accepted as modifier also
        public static DXNode<TData> AlwaysSuccess(DXNode<TData> f)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("AlwaysSuccess");
            // The child's result, Running included, is discarded and Success is reported.
            node.OnExecute = data =>
            {
                (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                return IARes.Success;
            };
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> AlwaysRunning(DXNode<TData> f)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("AlwaysRunning");
            // The child's result is ignored and Running is reported on every tick.
            node.OnExecute = data =>
            {
                (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                return IARes.Running;
            };
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> AlwaysFail(DXNode<TData> f)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("AlwaysFail");
            // The child's result is ignored and Fail is reported.
            node.OnExecute = data =>
            {
                (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                return IARes.Fail;
            };
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> AlwaysSuccessOrRunning(DXNode<TData> f)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("AlwaysTrueOrRunning");
            // Only Fail is rewritten, to Success; Success and Running pass through unchanged.
            node.OnExecute = data =>
            {
                IARes result = (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                if (result == IARes.Fail)
                    return IARes.Success;
                return result;
            };
            node.AddChild(f);
            return node;
        }

        public static DXNode<TData> AlwaysFailOrRunning(DXNode<TData> f)
        {
            f = new DXNode<TData>(f);
            DXNode<TData> node = new DXNode<TData>("AlwaysFalseOrRunning");
            // Only Success is rewritten, to Fail; Fail and Running pass through unchanged.
            node.OnExecute = data =>
            {
                IARes result = (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                if (result == IARes.Success)
                    return IARes.Fail;
                return result;
            };
            node.AddChild(f);
            return node;
        }
    }
}
