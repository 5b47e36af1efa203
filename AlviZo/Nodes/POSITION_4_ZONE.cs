/*
 * Four positions, top and bottom on each side, numbered 0 to 3 with the left side first.
 */
namespace AlviZo.Nodes
{
	public enum POSITION_4_ZONE
	{
		TOP_L,
		BOT_L,
		TOP_R,
		BOT_R
	}
}
