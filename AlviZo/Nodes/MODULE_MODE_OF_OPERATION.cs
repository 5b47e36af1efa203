/*
 * Module operating modes, each carrying a Description attribute with its text.
 */
using System.ComponentModel;

namespace AlviZo.Nodes
{
	public enum MODULE_MODE_OF_OPERATION
	{
		[Description("ZPA Mode")]
		ZPA,
		[Description("Slave Module")]
		SLAVE,
		[Description("PLC I/O Mode")]
		PLC_IO,
		[Description("Sensorless")]
		SENSORLESS,
		/// <summary>
		/// Value 4 is skipped: ZPA to SENSORLESS take 0 to 3, then HARDWARE_CONTROLLED is set to 5
		/// and UNKNOWN to 6.
		/// </summary>
		[Description("Hardware controlled")]
		HARDWARE_CONTROLLED = 5,
		[Description("Unknown")]
		UNKNOWN = 6
	}
}
