// Stand-in, built only off Windows: Mono's named mutexes are not shared between processes, so
// TempInfoTray's single-instance mutex would let a second start run. This holds a lock on a file
// in the temp folder instead, which other processes do see.
namespace TempInfoTray;

internal static partial class Program
{
	private static FileStream? _instanceLock;

	static partial void HoldInstanceLock(bool wait, ref bool owned)
	{
		var file = new FileStream(Path.Combine(Path.GetTempPath(), "TrayTools.TempInfoTray.lock"),
			FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
		for (DateTime end = DateTime.UtcNow + TimeSpan.FromSeconds(wait ? 10 : 0); owned; Thread.Sleep(100))
		{
			try
			{
				file.Lock(0, 1);
				_instanceLock = file;
				return;
			}
			catch (IOException)
			{
				owned = DateTime.UtcNow < end; // another instance holds it
			}
		}
		file.Dispose();
	}
}
