namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Summary description for ProgressBarEdge.
	/// </summary>
	public enum ProgressBarEdge
	{
		/// <summary>
		/// Numeric values are explicit, so stored settings keep their meaning.
		/// </summary>
		None = 0,
		Rectangle = 1,
		Rounded = 2,
	}
}
