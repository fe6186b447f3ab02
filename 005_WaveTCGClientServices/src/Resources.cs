namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Event ids of the messages TcgGSKS writes to the event log.
	/// </summary>
	public enum Resources
	{
		APP_CREATE_AIK_SUCCESS = 1,
		APP_CREATE_AIK_FAILED,
		APP_FAILED_TO_ACCESS_PCA
	}
}
