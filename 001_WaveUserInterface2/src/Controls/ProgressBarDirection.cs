namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Summary description for ProgressBarDirection.
	/// </summary>
	public enum ProgressBarDirection
	{
		/// <summary>
		/// Numeric values are explicit, so stored or passed integers keep their meaning.
		/// </summary>
		Horizontal = 0,
		Vertical = 1
	}
}
