/*
 * Holds one behaviour's run-time traversal state (open, running and fixed nodes, current node,
 * per-node states, compositor child indices, start times) and converts it to and from an ID-keyed
 * snapshot. InternalData's getter maps node references to IDs and its setter maps them back
 * through DXNode.DicNodeByID, so every node must be registered before a snapshot is restored.
 * ResetState clears the state between uses, and OnPoolFree also clears compositor child indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNex.Serialization;

namespace CyvaNex
{
	public class DXBehaviourData : IDXPoolable
	{

		internal static Dictionary<string, int> ConcurrentNodesUse = new Dictionary<string, int>();
		internal List<uint> _TempList = new List<uint>(10);






		// checksum of all the ids of the nodes of the behaviour model
		// the aim is to know if the state of a behaviour is still valid once unserialized
		static uint _BehaviourModelCheckSum = 0;
		static uint BehaviourModelCheckSum
		{
			get
			{
				// Zero marks the sum as not yet computed, so it is taken once on first read; nodes
				// registered after that do not change the cached value.
				if (_BehaviourModelCheckSum == 0)
				{
					_BehaviourModelCheckSum = (uint)(DXLinq.SumFast(DXNode.DicNodeByID.Keys.Select(k => (int)k)));
				}
				return _BehaviourModelCheckSum;
			}
		}







		public class SerializableData
		{
			public List<uint> OpenNodes		 { get; set; }
			public List<uint> RunningNodes   { get; set; }
			public List<uint> FixedNodes	 { get; set; }
			public uint CurrentFixedNode     { get; set; }
			public uint CurrentNode			 { get; set; }
			public Dictionary<uint, object> NodeStates	{ get; set; }
			public Dictionary<uint, int> MemCompositorCurrentChild { get; set; }
			public Dictionary<uint, int> StartingTimeNodes  { get; set; }

			public uint BehaviourModelCheckSum { get; set; }
		}

		/// <summary>
		/// The getter builds a fresh snapshot from copied collections; the setter rebuilds the live
		/// state from one.
		/// </summary>
		public SerializableData InternalData
		{
			get
			{
				SerializableData serializableData = new SerializableData();

				serializableData.OpenNodes = OpenNodes.ToList();
				serializableData.RunningNodes = RunningNodes.ToList();
				serializableData.FixedNodes = FixedNodes.Select(n => n.ID).ToList();
				// When no node is set, the snapshot keeps the default of zero, which the setter
				// reads as no node.
				if (CurrentFixedNode != null) serializableData.CurrentFixedNode = CurrentFixedNode.ID;
				if (CurrentNode != null) serializableData.CurrentNode = CurrentNode.ID;
				serializableData.NodeStates = NodeStates.ToDictionary(n => n.Key.ID, n => n.Value);
				serializableData.MemCompositorCurrentChild = MemCompositorCurrentChild.ToDictionary(n => n.Key.ID, n => n.Value);
				serializableData.StartingTimeNodes = StartingTimeNodes.ToDictionary(n => n.Key.ID, n => n.Value);
				serializableData.BehaviourModelCheckSum = BehaviourModelCheckSum;

				return serializableData;
			}
			set
			{
				SerializableData serializableData = value;
				
				// A null snapshot, or one saved against a different set of node IDs, is ignored
				// and leaves the current state untouched.
				if (serializableData == null) return;

				if (serializableData.BehaviourModelCheckSum != BehaviourModelCheckSum)
				{
					return;
				}

				if (OpenNodes == null) OpenNodes = new HashSet<uint>();
				OpenNodes.Clear();
				foreach (var nodeId in serializableData.OpenNodes) OpenNodes.Add(nodeId);
				if (RunningNodes == null) RunningNodes = new HashSet<uint>();
				RunningNodes.Clear();
				foreach (var nodeId in serializableData.RunningNodes) RunningNodes.Add(nodeId);
				// Each ID is looked up with the dictionary indexer, so an ID unknown to
				// DicNodeByID throws KeyNotFoundException part way, after the open and running
				// sets were already replaced.
				FixedNodes = serializableData.FixedNodes.Select(n => DXNode.DicNodeByID[n]).ToList();
				// Zero means no node was saved; the current value is then cleared.
				CurrentFixedNode = serializableData.CurrentFixedNode != 0 ? DXNode.DicNodeByID[serializableData.CurrentFixedNode] : null;
				CurrentNode = serializableData.CurrentNode != 0 ? DXNode.DicNodeByID[serializableData.CurrentNode] : null;
				NodeStates = serializableData.NodeStates.ToDictionary(n => DXNode.DicNodeByID[n.Key], n => n.Value);
				MemCompositorCurrentChild = serializableData.MemCompositorCurrentChild.ToDictionary(n => DXNode.DicNodeByID[n.Key], n => n.Value);
				StartingTimeNodes = serializableData.StartingTimeNodes.ToDictionary(n => DXNode.DicNodeByID[n.Key], n => n.Value);

			}
		}

		[ExcludeFromSerialization]
		internal HashSet<uint> OpenNodes { get; set; }
		[ExcludeFromSerialization]
		internal HashSet<uint> RunningNodes { get; set; }
		[ExcludeFromSerialization]
		internal List<DXNode> FixedNodes { get; set; }
		[ExcludeFromSerialization]
		internal DXNode CurrentFixedNode { get; set; }
		[ExcludeFromSerialization]
		public DXNode CurrentNode { get; internal set; }
		[ExcludeFromSerialization]
		internal Dictionary<DXNode, object> NodeStates { get; set; }

		[ExcludeFromSerialization]
		internal Dictionary<DXNode, int> MemCompositorCurrentChild { get; set; }
		[ExcludeFromSerialization]
		internal Dictionary<DXNode, int> StartingTimeNodes { get; set; }




		public DXBehaviourData()
		{
			OpenNodes = new HashSet<uint>();
			RunningNodes = new HashSet<uint>();
			MemCompositorCurrentChild = new Dictionary<DXNode, int>();
			StartingTimeNodes = new Dictionary<DXNode, int>();

			FixedNodes = new List<DXNode>();

			NodeStates = new Dictionary<DXNode, object>();
		}

		public virtual void Init()
		{

		}

		public Nullable<double> WaitStart { get; set; }
		int _WaitDuration;
		public int WaitDuration
		{
			get
			{
				return _WaitDuration;
			}
			set
			{
				_WaitDuration = value;
			}
		}

		public object GetCurrentNodeState()
		{
			// Throws if CurrentNode is null or has no stored state yet, so SetCurrentNodeState
			// must run first.
			return NodeStates[CurrentNode];
		}

		public int GetCurrentNodeStateAsInt()
		{
			// The unboxing cast needs the stored value to be a boxed int, otherwise it throws
			// InvalidCastException.
			return (int)NodeStates[CurrentNode];
		}
		
		public void SetCurrentNodeState(object state)
		{
			if (!NodeStates.ContainsKey(CurrentNode)) NodeStates.Add(CurrentNode, state);
			else NodeStates[CurrentNode] = state;
		}

		public override string ToString()
		{
			// Each open node ID is looked up in the registry, so an unregistered ID throws here.
			return GetType().Name + ": " + OpenNodes.Select(n => DXNode.DicNodeByID[n]).ToFullString(", ");
		}

		public void ResetState()
		{
			// MemCompositorCurrentChild is not cleared here, so compositor child indices survive a
			// reset; only OnPoolFree clears them.
			OpenNodes.Clear();
			RunningNodes.Clear();
			FixedNodes.Clear();
			CurrentFixedNode = null;
			CurrentNode = null;
			_TempList.Clear();
			NodeStates.Clear();
			StartingTimeNodes.Clear();
			WaitStart = null;
			WaitDuration = 0;
			// Runs after the base state is cleared, so subclasses can clear their own fields here.
			OnReset();
		}

		public void OnPoolFree()
		{
			ResetState();
			MemCompositorCurrentChild.Clear();
		}

		protected virtual void OnReset()
		{
			
		}

		public void OnPoolNew()
		{
		}
	}
}
