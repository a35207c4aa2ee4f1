namespace TempInfoTray;

internal static class Program
{
	public const string RestartedArg = "--restarted";

	/// Waits up to ten seconds for a previous instance to release the mutex;
	/// an abandoned mutex counts as acquired.
	private static bool WaitForPreviousInstance(System.Threading.Mutex mutex)
	{
		try
		{
			return mutex.WaitOne(TimeSpan.FromSeconds(10));
		}
		catch (System.Threading.AbandonedMutexException)
		{
			return true;
		}
	}
}
