/*
 * Left or right side, with LEFT as 0 and RIGHT as 1.
 */
namespace AlviZo.Nodes
{
	public enum POSITION
	{
		LEFT,
		RIGHT
	}
}
