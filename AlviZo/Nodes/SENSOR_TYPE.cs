/*
 * Sensor output kinds, with PNP/NPN as 0 and push-pull as 1.
 */
namespace AlviZo.Nodes
{
	public enum SENSOR_TYPE
	{
		PNP_NPN,
		PUSHPULL
	}
}
