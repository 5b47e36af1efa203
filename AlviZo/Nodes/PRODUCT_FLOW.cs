/*
 * Product movement direction, left to right (0) or right to left (1).
 */
namespace AlviZo.Nodes
{
	public enum PRODUCT_FLOW
	{
		LEFT_TO_RIGHT,
		RIGHT_TO_LEFT
	}
}
