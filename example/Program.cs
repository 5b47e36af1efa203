// Discovers the modules on every adapter of this PC, lists them and reads the lock bits of one.
using System;
using System.Linq;
using AlviZo;
using AlviZo.Nodes;

ISMaster master = ISMaster.Current;
master.Discover();

foreach (NetworkDevice adapter in master.AvailableDevices)
{
	Console.WriteLine($"{adapter.Name} {adapter.StrIPAddress} ({adapter.SourceMAC}): {adapter.Nodes.Count} module(s)");
	foreach (var node in adapter.Nodes.OrderBy(n => n.IPAddrDword))
		Console.WriteLine($"  {node.NodeSerialNumber} {node.StrIPAddr} {ModuleInfo.GetDeviceName(node)} FW {node.FWVersion}");
}

ISNode first = master.AvailableDevices.SelectMany(adapter => adapter.Nodes).FirstOrDefault();
if (first != null)
{
	ISNodeOperResult result = first.ReadLockBits();
	Console.WriteLine($"Lock bits of {first.NodeSerialNumber}: {result.StrResult}; DHCP disabled: {first.DHCPDisabled}, PLC lock: {first.LockPLCMode}");
}

master.OnClosing();
