/*
 * Full node record that adds network settings, mode flags and links to left and right neighbouring
 * nodes, held both as node data and as module IDs.
 */
using System.Collections.Generic;

namespace AlviZo.Nodes
{
	public interface INodeData : IISNode, IModuleID
	{
		string SubnetMask { get; }

		string GatewayAddr { get; }

		string SourceMAC { get; }

		byte[] ArrIp { get; }

		byte[] ArrMask { get; }

		bool DHCPDisabled { get; }

		bool LockPLCMode { get; }

		byte PacketFlags { get; }

		bool IsLinkedToPC { get; }

		INodeData LBuddy { get; }

		INodeData RBuddy { get; }

		IModuleID LBuddyID { get; }

		IModuleID RBuddyID { get; }

		IEnumerable<IModuleID> BuddyIDs { get; }

		/// <summary>
		/// Takes only major and minor revisions; no bug-fix part is passed.
		/// </summary>
		void FirmwareUpgraded(byte major_rev, byte minor_rev);
	}
}
