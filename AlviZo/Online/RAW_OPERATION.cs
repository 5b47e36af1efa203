/*
 * Raw operation codes; PACKET_REPLACE takes 75, one past PACKET_AUTO_CONFIG, and no member has 76.
 */
namespace AlviZo.Online
{
	public enum RAW_OPERATION
	{
		PACKET_AUTO_CONFIG = 74,
		PACKET_REPLACE,
		PACKET_FACTORY_DEFAULT = 77,
		PACKET_FACTORY_DEFAULT_RESP = 78
	}
}
