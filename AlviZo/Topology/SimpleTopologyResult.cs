/*
 * Holds a topology result: an error code plus a forest of nodes, each wrapping one module with its
 * parent and depth. Roots are level 1, and each child gets its parent's level plus one.
 */
using AlviZo.Online;
using System.Collections.Generic;
using System.Linq;

namespace AlviZo.Topology
{
	public class SimpleTopologyResult
	{
		public NetworkDevice.TopologyErrCode ErrorCode { get; private set; }
		public IEnumerable<TopologyNode> FirstLevel { get { return firstLevel; } }

		List<TopologyNode> firstLevel;

		internal SimpleTopologyResult(List<TopologyNode> firstLevel)
		{
			ErrorCode = NetworkDevice.TopologyErrCode.OK;

			this.firstLevel = firstLevel;
		}

		internal SimpleTopologyResult(NetworkDevice.TopologyErrCode code)
		{
			ErrorCode = code;
			firstLevel = new List<TopologyNode>();
		}

		public class TopologyNode
		{
			public TopologyNode Parent { get; private set; }
			public NodeLocal Module { get; private set; }
			public int Level { get; protected set; }
			List<TopologyNode> Children = new List<TopologyNode>();
			public IEnumerable<TopologyNode> TopologyChildren { get { return Children; } }

			public void AddChild(NodeLocal module)
			{
				Children.Add(new TopologyNode(this, module, Level + 1));
			}

			private TopologyNode(TopologyNode parent, NodeLocal module, int level)
			{
				this.Parent = parent;
				this.Module = module;
				this.Level = level;
			}

			public TopologyNode(NodeLocal module) : this(null, module, 1) { }

			/// <summary>
			/// Yields direct children first and then each child's subtree in turn; Union drops
			/// repeats by reference, and the sequence is rebuilt on each enumeration. For example,
			/// A with children B and C, where B has child D, gives B, C, D.
			/// </summary>
			public IEnumerable<TopologyNode> GetTreeBelow()
			{
				return Children.Union(Children.SelectMany(child => child.GetTreeBelow()));
			}

			public IEnumerable<TopologyNode> GetFullTree()
			{
				return new TopologyNode[] { this }.Union(GetTreeBelow());
			}
		}
	}
}
