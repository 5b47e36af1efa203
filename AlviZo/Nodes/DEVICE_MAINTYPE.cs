/*
 * Main device type codes; every value except DEFAULT (-1) is a multiple of 16, and they are
 * declared out of numeric order.
 */
namespace AlviZo.Nodes
{
	public enum DEVICE_MAINTYPE
	{
		DEFAULT = -1,
		ERSC = 0,
		CONVEYNET_IP = 32,
		TILTLOGIX = 112,
		CONVEYPROXY = 128,
		VALRETRO = 48,
		AI = 144,
		IO = 192,
		ERSC_ASIA = 208,
		AI_48V = 160,
		RAPTOR = 64,
		GATEWAY_POWERCABLE = 80,
		AI_POWERCABLE = 96,
		DEMATIC = 176
	}
}
