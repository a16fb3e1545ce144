/*
 * Registers nodes in one shared ID-to-node map, building each ID from the registration count and a
 * name hash.
 */
using CyvaNex;
using System.Collections.Generic;

namespace CyvaNex
{
	public abstract class DXNode
	{
		public const uint NName = 10000;
		public const uint NCount = 85899;

		public uint ID { get; private set; }
		public string Name { get; protected set; }

		public static Dictionary<uint, DXNode> DicNodeByID = new Dictionary<uint, DXNode>();

		static DXSimpleLock _Lock = new DXSimpleLock();

		protected void CacheNode()
		{
			_Lock.Enter();
			// Example: with 2 nodes registered and a name hash of 123456, the ID is
			// 3*10000+3456=33456. On a collision the node keeps the ID but is not added.
			ID = (uint)((DicNodeByID.Count + 1) % NCount) * NName + (uint)(DXHelper_HashCode.FromPositive(Name) % DXNode.NName);
			if (!DicNodeByID.ContainsKey(ID))
				DicNodeByID.Add(ID, this);
			_Lock.Exit();
		}
	}
}
