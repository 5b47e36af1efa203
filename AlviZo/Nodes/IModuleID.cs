/*
 * Identifies a module by address text, two 32-bit address forms and serial number, with an
 * equality check against another module.
 */
namespace AlviZo.Nodes
{
	public interface IModuleID
	{
		string StrIPAddr { get; }

		uint IPAddrDword { get; }

		uint IPAddrDwordLEndian { get; }

		uint NodeSerialNumber { get; }

		bool TheSameAs(IModuleID other);
	}
}
