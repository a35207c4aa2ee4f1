/*
 * Switches the sign-in start on and off by running schtasks.exe. IsEnabled queries the task
 * without elevation. SetEnabled either deletes the task or writes the task XML to a temporary file
 * and creates the task from it, both through an elevated run. Run turns a nonzero exit code into
 * an IOException and a dismissed elevation prompt into false. IsEnabled reports false when
 * schtasks cannot be started.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace TempInfoTray;

/// <summary>
/// Registers a Task Scheduler task that starts the app at sign-in for the
/// current user, with its <c>InteractiveToken</c> bound to that user.
/// </summary>
internal static class StartupRegistration
{
	/// <summary>
	/// The backslash places the task inside a TrayTools folder in Task Scheduler.
	/// </summary>
	private const string TaskName = "TrayTools\\TempInfoTray";

	public static bool IsEnabled
	{
		get
		{
			try
			{
				// Exit code 0 means the query found the task; any other code counts as disabled.
				return RunSchtasks($"/Query /TN \"{TaskName}\"", elevated: false) == 0;
			}
			catch (Win32Exception)
			{
				// schtasks.exe could not be started.
				return false;
			}
		}
	}

	/// Returns false when the UAC prompt was dismissed.
	public static bool SetEnabled(bool enabled)
	{
		if (!enabled)
		{
			return Run($"/Delete /F /TN \"{TaskName}\"");
		}

		// A fresh GUID in the name keeps concurrent calls from sharing a temporary file.
		string file = Path.Combine(Path.GetTempPath(), $"TempInfoTray-{Guid.NewGuid():N}.xml");
		try
		{
			// Encoding.Unicode writes UTF-16 with a byte-order mark, matching the encoding
			// declared in the XML header.
			File.WriteAllText(file, BuildTaskXml(), System.Text.Encoding.Unicode);
			return Run($"/Create /F /TN \"{TaskName}\" /XML \"{file}\"");
		}
		finally
		{
			// RunSchtasks waits for exit, so the file is deleted only after schtasks has read it,
			// including when the run fails or the prompt is dismissed.
			File.Delete(file);
		}
	}

	private static bool Run(string arguments)
	{
		try
		{
			int result = RunSchtasks(arguments, elevated: true);
			if (result != 0)
			{
				throw new IOException($"schtasks exited with code {result}.");
			}

			return true;
		}
		catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
		{
			return false;
		}
	}

	private static int RunSchtasks(string arguments, bool elevated)
	{
		var info = new ProcessStartInfo("schtasks.exe", arguments)
		{
			WindowStyle = ProcessWindowStyle.Hidden,
			CreateNoWindow = true,
		};
		if (elevated)
		{
			// The runas verb needs shell execution, which cannot redirect output, so in elevated
			// mode the exit code is the only result.
			info.UseShellExecute = true;
			info.Verb = "runas";
		}
		else
		{
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
		}

		using Process process = Process.Start(info) ?? throw new IOException("Could not start schtasks.");
		if (!elevated)
		{
			// Both redirected streams are read to the end before WaitForExit, so output piling up
			// in the pipes does not stall the child.
			process.StandardOutput.ReadToEnd();
			process.StandardError.ReadToEnd();
		}

		process.WaitForExit();
		return process.ExitCode;
	}

	private static string BuildTaskXml()
	{
		// Escape converts XML special characters so the user name and path can be embedded as
		// element text.
		string user = SecurityElement.Escape(Environment.UserDomainName + "\\" + Environment.UserName)!;
		string command = SecurityElement.Escape(Environment.ProcessPath
			?? throw new InvalidOperationException("Unknown executable path."))!;
		// The task runs at the highest available level, with no execution time limit, and ignores
		// a new start while one is already running.
		return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
			"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
			"  <RegistrationInfo>\n" +
			"    <Description>Starts Temperature Info Tray at sign-in.</Description>\n" +
			"  </RegistrationInfo>\n" +
			"  <Triggers>\n" +
			"    <LogonTrigger>\n" +
			"      <Enabled>true</Enabled>\n" +
			$"      <UserId>{user}</UserId>\n" +
			"    </LogonTrigger>\n" +
			"  </Triggers>\n" +
			"  <Principals>\n" +
			"    <Principal id=\"Author\">\n" +
			$"      <UserId>{user}</UserId>\n" +
			"      <LogonType>InteractiveToken</LogonType>\n" +
			"      <RunLevel>HighestAvailable</RunLevel>\n" +
			"    </Principal>\n" +
			"  </Principals>\n" +
			"  <Settings>\n" +
			"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n" +
			"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n" +
			"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
			"    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n" +
			"    <Priority>7</Priority>\n" +
			"  </Settings>\n" +
			"  <Actions Context=\"Author\">\n" +
			"    <Exec>\n" +
			$"      <Command>{command}</Command>\n" +
			"    </Exec>\n" +
			"  </Actions>\n" +
			"</Task>";
	}
}
