namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Levels of the TCG log, least severe first. The TCGLogEnabled registry value is the lowest
	/// level written; LOG_NONE (0) turns the log off.
	/// </summary>
	public enum TCGLogLevel
	{
		LOG_NONE = 0,
		LOG_TRACE,
		LOG_INFO,
		LOG_WARN,
		LOG_ERROR,
		LOG_FATAL
	}
}
