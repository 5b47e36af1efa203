/*
 * Identity of a node: its module ID plus IPv4 address, device type and subtype in raw byte and
 * enum forms, firmware version and a first/last flag.
 */
namespace AlviZo.Nodes
{
	public interface IISNode : IModuleID
	{
		IPv4Addressation IPv4Address { get; }

		byte NodeDevtype { get; }

		byte NodeSubtype { get; }

		DEVICE_MAINTYPE NodeEnumType { get; }

		DEVICE_SUBTYPE NodeEnumSubtype { get; }

		IFirmwareVersion NodeFWVersion { get; }

		byte FirstLastFlag { get; }
	}
}
