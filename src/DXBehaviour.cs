/*
 * Builds and runs behaviour trees: each DXNode<TData> wraps an execute delegate and optional open
 * and close hooks, and holds a child list with back-links to its parent. Evaluate runs a node
 * against a shared TData instance. It records open and running nodes by ID in that data, and it
 * swaps data.CurrentNode in and out so a delegate can find the node it belongs to. The &, | and !
 * operators combine nodes into MemSequence, MemSelector and inverting nodes. The rest of the
 * members render the tree as indented text and list the nodes that come before a node in priority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNex
{
    /// <summary>
    /// Declares no members, and its protected constructor means it can only be created through a
    /// derived class.
    /// </summary>
    public abstract class DXBehaviour
    {
        protected DXBehaviour()
        {
        }
    }

    public sealed class DXNode<TData> : DXNode where TData : DXBehaviourData, new()
    {
        /// <summary>
        /// Stays null until AddChild first runs, so code that reads it directly must allow for
        /// null.
        /// </summary>
        internal List<DXNode<TData>> _Children;
        public bool IsFixed { get; set; }
        /// <summary>
        /// Returns a collection of child nodes.
        /// </summary>
        public IEnumerable<DXNode<TData>> Children
        {
            get { return _Children; }
        }
        public DXNode<TData> Parent { get; set; }

        /// <summary>
        /// Returns the node's result; when OnOpen and OnClose are both null, Evaluate calls this
        /// with no null check.
        /// </summary>
        public Func<TData, IARes> OnExecute { get; set; }
        public Action<TData> OnOpen { get; set; }
        public Action<TData> OnClose { get; set; }

        /// <summary>
        /// Lists the names from NodesWithHigherPriority, then this node's name, one per line; for
        /// root R with children A and B, B gives "A", "R", "B".
        /// </summary>
        public string Trace
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (var node in NodesWithHigherPriority)
                {
                    sb.AppendLine(node.Name);
                }
                sb.AppendLine(Name);

                return sb.ToString();
            }
        }

        public string TreeDescription
        {
            get
            {
                return GetTreeDescription(0);
            }
        }

        /// <summary>
        /// Takes NotImplemented's execute delegate when one exists and numbers the default name
        /// from the node dictionary count, e.g. "(Unnamed - 5)" when four entries exist.
        /// </summary>
        public DXNode() : base()
        {
            if (DXBehaviour<TData>.NotImplemented != null)
                OnExecute = DXBehaviour<TData>.NotImplemented.OnExecute;
            Name = $"(Unnamed - {DXNode.DicNodeByID.Count + 1})";
            CacheNode();
        }

        /// <summary>
        /// Deep copy: this constructor does not chain to this(), and it rebuilds every child
        /// recursively so the copy never shares children with the source; the copy's own Parent
        /// stays unset.
        /// </summary>
        public DXNode(DXNode<TData> node)
        {
            Name = node.Name;
            IsFixed = node.IsFixed;
            OnExecute = node.OnExecute;
            OnOpen = node.OnOpen;
            OnClose = node.OnClose;
            if (node._Children != null)
            {
                foreach (var child in node._Children)
                {
                    AddChild(new DXNode<TData>(child));
                }
            }
            CacheNode();
        }

        /// <summary>
        /// Same deep copy as the constructor above, but the copy gets a new name.
        /// </summary>
        public DXNode(string name, DXNode<TData> node)
        {
            Name = name;
            IsFixed = node.IsFixed;
            OnExecute = node.OnExecute;
            OnOpen = node.OnOpen;
            OnClose = node.OnClose;
            if (node._Children != null)
            {
                foreach (var child in node._Children)
                {
                    AddChild(new DXNode<TData>(child));
                }
            }
            CacheNode();
        }

        public DXNode(Func<TData, IARes> onExecute) : this()
        {
            OnExecute = onExecute;
        }

        /// <summary>
        /// Chains to the named overload with "(Unnamed)", so this node does not get the numbered
        /// default name.
        /// </summary>
        public DXNode(Func<TData, IARes> onExecute, Action<TData> onOpen, Action<TData> onClose) : this("(Unnamed)", onExecute, onOpen, onClose)
        {
            OnExecute = onExecute;
            OnOpen = onOpen;
            OnClose = onClose;
        }

        public DXNode(string name) : this()
        {
            Name = name;
            // Overrides the default with NotImplemented's delegate without the null check used in
            // the parameterless constructor.
            OnExecute = DXBehaviour<TData>.NotImplemented.OnExecute;
            CacheNode();
        }

        public DXNode(string name, Func<TData, IARes> onExecute) : this()
        {
            Name = name;
            OnExecute = onExecute;
            CacheNode();
        }

        public DXNode(string name, Func<TData, IARes> onExecute, Action<TData> onOpen, Action<TData> onClose)
        {
            Name = name;
            OnExecute = onExecute;
            OnOpen = onOpen;
            OnClose = onClose;
            CacheNode();
        }

        /// <summary>
        /// Runs this node once, in order: OnOpen on the first entry, then OnExecute, then OnClose
        /// when the node leaves the running state. If no delegate runs, the result stays Success.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public IARes Evaluate(TData data)
        {
            // The caller's current node is saved and put back at the end, so a nested Evaluate
            // started from a child's delegate leaves its parent's CurrentNode as it was.
            DXNode prevNode = data.CurrentNode;
            try
            {
                IARes res = IARes.Success;
                // With no hooks there is nothing to open or close, so the OpenNodes and
                // RunningNodes bookkeeping is skipped entirely.
                if (OnClose == null && OnOpen == null)
                {
                    data.CurrentNode = this;
                    try
                    {
                        res = OnExecute(data);

                    }
                    catch (System.Exception e)
                    {
                        DXLog.Write("Evaluate: OnExecuteFast:", e);
                        throw e;
                    }
                    data.CurrentNode = prevNode;
                    return res;
                }
                // A node counts as open while its ID is in OpenNodes; OnOpen therefore runs again
                // only after a non-Running result has removed that ID.
                bool isOpen = data.OpenNodes.Contains(ID);
                if (!isOpen)
                {
                    if (OnOpen != null)
                    {
                        data.CurrentNode = this;
                        try
                        {
                            OnOpen(data);
                        }
                        catch (Exception e)
                        {
                            DXLog.Write("Evaluate: OnOpen:", e);
                            throw e;
                        }
                    }
                }

                if (OnExecute != null)
                {
                    data.CurrentNode = this;
                    try
                    {
                        res = OnExecute(data); // Evaluate Function
                    }
                    catch (Exception e)
                    {
                        DXLog.Write("Evaluate: OnExecute:", e);
                        throw e;
                    }
                }

                // Running keeps the node open for the next evaluation and marks it in
                // RunningNodes; nothing in this file removes IDs from RunningNodes.
                if (res == IARes.Running)
                {
                    if (!isOpen)
                        data.OpenNodes.Add(ID);
                    data.RunningNodes.Add(ID);
                }
                else
                {
                    // Any result other than Running ends the node: OnClose fires even when the
                    // node was opened in this same call.
                    if (OnClose != null)
                    {
                        data.CurrentNode = this;
                        try
                        {
                            OnClose(data);
                        }
                        catch (Exception e)
                        {
                            DXLog.Write("Evaluate: OnClose:", e);
                            throw e;
                        }
                    }

                    if (isOpen)
                    {
                        data.OpenNodes.Remove(ID);
                    }
                }
                data.CurrentNode = prevNode;
                return res;
            }
            catch (Exception e) when (!DXGame.IsDebuggerAttached)
            {
                // This catch is skipped while a debugger is attached, so the exception reaches the
                // debugger without this extra log line.
                DXLog.Write("DXNodeEvaluate: " + this.ToString(), e);
                throw e;
            }

        }

        /// <summary>
        /// Closes unconditionally: OnClose runs and the ID is removed even if the node was never
        /// opened.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Close(TData data)
        {
            DXNode prevNode = data.CurrentNode;
            data.CurrentNode = this;
            if (OnClose != null)
                OnClose(data);
            data.OpenNodes.Remove(ID);
            data.CurrentNode = prevNode;
        }

        /// <summary>
        /// Post-order: every descendant is closed before its parent.
        /// </summary>
        public void CloseRecursively(TData data)
        {
            if (_Children != null)
            {
                foreach (var child in _Children)
                {
                    child.CloseRecursively(data);
                }
            }
            Close(data);
        }
        
        /// <summary>
        /// Sets the back-link that IsLastChild, GetParent and NodesWithHigherPriority rely on.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void AddChild(DXNode<TData> x)
        {
            if (_Children == null) _Children = new List<DXNode<TData>>();
            _Children.Add(x);
            x.Parent = this;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void AddChildren(IEnumerable<DXNode<TData>> nodes)
        {
            foreach (var node in nodes)
                AddChild(node);
        }
        /// <summary>
        /// Lets a plain delegate be used wherever a node is expected, e.g. as an operand of &amp;
        /// or |.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static implicit operator DXNode<TData>(Func<TData, IARes> function)
        {
            return new DXNode<TData>(function);
        }

        /// <summary>
        /// Flattens chains: for (a &amp; b) &amp; c, the left operand is already a MemSequence, so
        /// its children plus a copy of c form one three-child sequence instead of a nested one.
        /// </summary>
        public static DXNode<TData> operator &(DXNode<TData> x, DXNode<TData> y)
        {
            // Detects an existing sequence only by its name prefix.
            if (x.Name?.StartsWith("MemSequence") == true)
            {
                List<DXNode<TData>> lst = new List<DXNode<TData>>();
                lst.AddRange(x._Children);
                lst.Add(new DXNode<TData>(y));
                return DXBehaviour<TData>.MemSequence(lst.ToArray());
            }
            else
            {
                return DXBehaviour<TData>.MemSequence(x, y);
            }
        }

        /// <summary>
        /// Flattens selectors the same way as &amp;, except that y itself is passed rather than a
        /// copy.
        /// </summary>
        public static DXNode<TData> operator |(DXNode<TData> x, DXNode<TData> y)
        {
            if (x.Name?.StartsWith("MemSelector") == true)
            {
                List<DXNode<TData>> lst = new List<DXNode<TData>>();
                lst.AddRange(x._Children);
                lst.Add(y);
                return DXBehaviour<TData>.MemSelector(lst.ToArray());
            }
            else
            {
                return DXBehaviour<TData>.MemSelector(x, y);
            }
        }

        /// <summary>
        /// The operand is copied first, so the NOT node never takes over the caller's node as its
        /// child.
        /// </summary>
        public static DXNode<TData> operator !(DXNode<TData> x)
        {
            x = new DXNode<TData>(x);
            var node = new DXNode<TData>("NOT", data =>
            {
                // The lambda finds its own node through data.CurrentNode; this works because the
                // NOT node has no hooks and Evaluate's first branch sets CurrentNode to it before
                // calling OnExecute.
                var res = (data.CurrentNode as DXNode<TData>)._Children[0].Evaluate(data);
                if (res == IARes.Success)
                    return IARes.Fail;
                if (res == IARes.Fail)
                    return IARes.Success;
                // Only Success and Fail are inverted; Running and any other result become Running.
                return IARes.Running;
            });
            node.AddChild(x);

            return node;
        }

        public override string ToString()
        {
            if (Name == null) return "Unnamed";
            return Name;
        }

        #region Print
        bool IsLastChild
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                if (Parent != null && Parent._Children != null && Parent._Children.Last() == this)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Level 0 is the parent, 1 the grandparent, and so on; returns null once the root is
        /// passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        DXNode<TData> GetParent(int level = 0)
        {
            if (Parent == null) return null;
            if (level == 0)
                return Parent;
            return Parent.GetParent(level - 1);
        }

        /// <summary>
        /// Draws one line per node with box characters; level must equal the node's depth below
        /// where drawing started. For root R with children A and B, where A has child C: "R",
        /// "├───A", "│   └───C", "└───B".
        /// </summary>
        public string GetTreeDescription(int level = 0)
        {
            int spcCount = 3;
            bool isLastChild = IsLastChild;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Draws one column for each ancestor between the start and this node, outermost first:
            // '│' if that ancestor has later siblings, a blank if it is a last child.
            for (int i = 0; i < level - 1; i++)
            {
                var parent = GetParent(level - i - 2);
                bool parentIsLastChild = false;
                if (parent != null)
                {
                    parentIsLastChild = parent.IsLastChild;
                }
                if (parentIsLastChild)
                    sb.Append(' ');
                else
                    sb.Append('│');
                for (int s = 0; s < spcCount; s++)
                    sb.Append(' ');
            }

            // The connector marks this node itself: '└' for a last child, '├' otherwise; the root
            // at level 0 gets none.
            if (level >= 1)
            {
                if (isLastChild)
                    sb.Append('└');
                else
                    sb.Append('├');
                for (int s = 0; s < spcCount; s++)
                    sb.Append("─");
            }
            string preffix = sb.ToString();
            sb.Clear();
            sb.AppendLine(preffix + Name);
            if (_Children != null)
            {
                foreach (var child in _Children)
                {
                    var childDescription = child.GetTreeDescription(level + 1);
                    sb.Append(childDescription);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Collects earlier siblings, the parent, and recursively everything that takes priority
        /// over the parent; only siblings are listed, not their descendants. Union drops duplicate
        /// entries.
        /// </summary>
        public IEnumerable<DXNode<TData>> NodesWithHigherPriority
        {
            get
            {
                if (Parent == null)
                {
                    return new List<DXNode<TData>>();
                }

                var index = Parent._Children.IndexOf(this);
                if (index == 0)
                {
                    // A first child has no earlier siblings, so only the parent and the parent's
                    // own higher-priority nodes count.
                    return Parent.NodesWithHigherPriority.Union(new DXNode<TData>[] { Parent });
                }
                else
                {
                    // Order here is earlier siblings, then the parent, then the parent's
                    // predecessors, which is why Trace prints siblings first.
                    return Parent.Children.Take(index).Union(new DXNode<TData>[] { Parent }).Union(Parent.NodesWithHigherPriority);
                }
            }
        }
        #endregion
    }
}
