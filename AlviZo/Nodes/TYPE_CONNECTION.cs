/*
 * Connection direction, with upstream as 0 and downstream as 1.
 */
namespace AlviZo.Nodes
{
	public enum TYPE_CONNECTION
	{
		UPSTREAM,
		DNSTREAM
	}
}
