using System;
using System.Collections.Generic;
using System.Linq;
using AlviZo.Online;
using Torvitor;

namespace AlviZo.Topology
{
	class TopologyBuilder
	{
		internal static SimpleTopologyResult BuildTopology(NetworkDevice adapter)
		{
			// No nodes at all is not an error: an OK result with an empty first level.
			if (!adapter.Nodes.Any())
				return new SimpleTopologyResult(NetworkDevice.TopologyErrCode.OK);

			List<NodeLocal> nodesToProcess = adapter.Nodes.ToList();

            List<NodeLocal> linkedToPC = nodesToProcess.Where(item => item.IsLinkedToPC == true).ToList();
			// With nodes present but none linked to the PC there is no root to build from.
			if (!linkedToPC.Any())
			{
				return new SimpleTopologyResult(NetworkDevice.TopologyErrCode.BIND_TO_55555_FAILED);
			}

			nodesToProcess.RemoveAll(item => item.IsLinkedToPC);

			// Several PC-linked nodes: a buddy shared by two of them, not itself linked to the PC
			// nor promoted already, is promoted to a root too; this repeats until a pass adds nothing.
			if (linkedToPC.Count() > 1)
			{
				int linkedCountOld;
				do
				{
					linkedCountOld = linkedToPC.Count();
					for (int indexMain = 0; indexMain < linkedToPC.Count(); indexMain++)
					{
						for (int indexBuddy = indexMain + 1; indexBuddy < linkedToPC.Count(); indexBuddy++)
						{
							var buddies = linkedToPC.ElementAt(indexMain).ListBuddies.Where(item => !item.IsLinkedToPC && !linkedToPC.Contains(item) && linkedToPC.ElementAt(indexBuddy).ListBuddies.Contains(item));
							if (buddies.Any())
							{
								// The list grows while it is being scanned, so both loops break
								// right after an addition and the do-while restarts the scan with
								// the new count.
								linkedToPC.AddRange(buddies);
								break;
							}
						}

						if (linkedCountOld != linkedToPC.Count())
						{
							break;
						}
					}
				} while (linkedCountOld != linkedToPC.Count());
			} 
			
			var result = linkedToPC.Select(item => new SimpleTopologyResult.TopologyNode(item)).ToList();
			var itemsToProcess = result;
			// Breadth-first: each pass handles one level, then moves to the children it created.
			while (itemsToProcess.Any())
			{
				foreach (var item in itemsToProcess)
				{
					//mark item as processed by removing from collection
					nodesToProcess.Remove(item.Module);

					foreach (NodeLocal buddy in item.Module.ListBuddies)
					{
						//do not create cycles and exclude node, which was already processed
						if (item.Parent?.Module != buddy && item.Parent?.TopologyChildren.Any(child => child.Module == buddy) != true && nodesToProcess.Contains(buddy))
						{
							item.AddChild(buddy);
						}
					}
				}
				//add all processed nodes to items to process
				itemsToProcess = itemsToProcess.SelectMany(item => item.TopologyChildren).ToList();
			}

			// Any node left over was never reached from a PC-linked root.
			if (nodesToProcess.Any())
			{
				//something failed
				return new SimpleTopologyResult(NetworkDevice.TopologyErrCode.FAILED);
			}
			
			return new SimpleTopologyResult(result);
		}
	}
}
