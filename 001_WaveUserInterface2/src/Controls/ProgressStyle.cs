namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Summary description for ProgressStyle.
	/// </summary>
	public enum ProgressStyle
	{
		/// <summary>
		/// Numeric values are explicit, so stored settings keep their meaning.
		/// </summary>
		Dashed = 0,
		Solid = 1
	}
}
