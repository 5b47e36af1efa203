/*
 * Device subtype codes; UNKNOWN is -1 and UNDEFINED is 15, outside the 1 to 12 run of the others.
 */
namespace AlviZo.Nodes
{
	public enum DEVICE_SUBTYPE
	{
		UNKNOWN = -1,
		UNDEFINED = 15,
		REGULAR = 1,
		HTF = 2,
		HTF_M8 = 3,
		BRIRORA = 4,
		VALRETRO_AI = 5,
		TINY = 6,
		SEW = 7,
		AI3_RC = 8,
		AI3_FC = 9,
		SEW_AI3 = 10,
		FCM = 11,
		SEW_FCM = 12
	}
}
