namespace Updater
{
	/// <summary>
	/// Result of BaseUpdater.CheckUpdateAvailable.
	/// </summary>
	public enum TUpdateCheckResult
	{
		Error,
		NoUpdateAvailable,
		UpdateAvailable
	}
}
