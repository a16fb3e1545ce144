/*
 * A root node that keeps a flat list of all registered nodes in m_AllPolys beside its inherited
 * child list; Clear empties both lists, and the finalizer also calls it.
 */
using System.Collections.Generic;

namespace ClipperLib
{
    public class PolyTree : PolyNode
    {
        ~PolyTree()
        {
            this.Clear();
        }

        public void Clear()
        {
            for (int i = 0; i < this.m_AllPolys.Count; i++)
                this.m_AllPolys[i] = null;
            this.m_AllPolys.Clear();
            this.m_Childs.Clear();
        }

        public PolyNode GetFirst()
        {
            if (this.m_Childs.Count > 0)
                return this.m_Childs[0];
            else
                return null;
        }

        /// <summary>
        /// Counts the flat node list, not just the direct children that GetFirst reads.
        /// </summary>
        public int Total
        {
            get { return this.m_AllPolys.Count; }
        }

        internal List<PolyNode> m_AllPolys = new List<PolyNode>();
    }
}
