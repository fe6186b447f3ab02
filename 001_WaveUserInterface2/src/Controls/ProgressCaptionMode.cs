namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// summary description for ProgressCaptionMode.
	/// </summary>
	public enum ProgressCaptionMode
	{
		/// <summary>
		/// Numeric values are explicit, so stored settings keep their meaning.
		/// </summary>
		None = 0,
		Percent = 1,
		Value = 2,
		Custom = 3
	}
}
