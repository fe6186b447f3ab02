namespace Example
{
	/// <summary>Commands for the jobs of this part (filled in with the part's jobs).</summary>
	static class PasswordVaultCommands
	{
		internal static bool Run(string[] args)
		{
			return false;
		}
	}
}
