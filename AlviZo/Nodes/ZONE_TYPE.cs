/*
 * Zone roles, with UNUSED as 0, the enum's default value.
 */
namespace AlviZo.Nodes
{
	public enum ZONE_TYPE
	{
		UNUSED,
		UPSTREAM,
		DOWNSTREAM,
		SINGLE,
		SINGLE_BELTED
	}
}
