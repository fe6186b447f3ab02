/*
 * Enumerates two flood fill styles, Standard and Horizontal, numbered explicitly.
 */
namespace Wave.UserInterface2.Controls
{

	public enum ProgressFloodStyle
	{
		Standard = 0,
		Horizontal = 1
	}
}
