using System.ComponentModel;
using System.Diagnostics;

namespace TempInfoTray;

internal static partial class Program
{
	public const string RestartedArg = "--restarted";
	private const string MutexName = @"Local\TrayTools.TempInfoTray";
	private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);

	[STAThread]
	private static void Main(string[] args)
	{
		if (args.Contains(SensorWorker.Arg))
		{
			SensorWorker.Run(args);
			return;
		}

		ApplicationConfiguration.Initialize();
		using var popup = new TempPopup();
		if (TrayHost.HandleFlags(args, IconFactory.SaveIco, () =>
			{
				using var sampler = new TemperatureMonitor(Application.ExecutablePath, AnswerTimeout);
				for (DateTime end = DateTime.UtcNow + AnswerTimeout; !sampler.Poll() && DateTime.UtcNow < end;)
				{
					Thread.Sleep(100);
				}

				popup.SetSensors(sampler.Sensors);
				popup.SetStatus(sampler.Status);
				return popup.RenderToBitmap();
			}))
		{
			return;
		}

		bool restarted = args.Contains(RestartedArg);
		using var mutex = new System.Threading.Mutex(true, MutexName, out bool owned);
		owned = owned || (restarted && WaitForPreviousInstance(mutex));
		HoldInstanceLock(restarted, ref owned);
		if (!owned)
		{
			return;
		}

		using var monitor = new TemperatureMonitor(Application.ExecutablePath, AnswerTimeout);
		using var tray = new TrayHost("TempInfoTray", IconFactory.CreateIcon, popup, popup.ShowNear, popup.Hide,
			pinned => popup.Pinned = pinned, () => popup.IsDraggingScrollbar, () =>
			{
				if (monitor.Poll())
				{
					popup.SetSensors(monitor.Sensors);
				}
				popup.SetStatus(monitor.Status);
			}, 2000);
		popup.CloseRequested += (_, _) => tray.SetPinned(false);
		AddMenu(tray, monitor);
		Application.Run();
		mutex.ReleaseMutex();
	}

	/// Off Windows, where named mutexes are not shared between processes, a stand-in holds
	/// the single-instance lock; <paramref name="wait"/> waits for a previous instance.
	static partial void HoldInstanceLock(bool wait, ref bool owned);

	/// The readings by category, "Start at sign-in" and "Restart as administrator", above Exit.
	private static void AddMenu(TrayHost tray, TemperatureMonitor monitor)
	{
		var signIn = new ToolStripMenuItem("Start at sign-in");
		signIn.Click += (_, _) =>
		{
			try
			{
				StartupRegistration.SetEnabled(!signIn.Checked);
			}
			catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException)
			{
				MessageBox.Show(ex.Message, "TempInfoTray", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		};
		var restart = new ToolStripMenuItem("Restart as administrator");
		restart.Click += (_, _) =>
		{
			try
			{
				Process.Start(new ProcessStartInfo(Application.ExecutablePath, RestartedArg)
				{
					UseShellExecute = true,
					Verb = "runas",
				});
				tray.Exit();
			}
			catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
			{
				// The UAC prompt was dismissed: keep running.
			}
		};

		ContextMenuStrip menu = tray.Menu;
		menu.Items.Insert(0, signIn);
		menu.Items.Insert(1, restart);
		menu.Items.Insert(2, new ToolStripSeparator());
		var categories = new List<ToolStripItem>();
		menu.Opening += (_, _) =>
		{
			categories.ForEach(menu.Items.Remove);
			categories.Clear();
			foreach (var group in monitor.Readings.GroupBy(reading => reading.Category).OrderBy(group => group.Key))
			{
				var submenu = new ToolStripMenuItem(group.Key switch
				{
					SensorCategory.Cpu => "CPU",
					SensorCategory.Gpu => "GPU",
					var category => category.ToString(),
				});
				foreach (SensorReading reading in group)
				{
					submenu.DropDownItems.Add($"{reading.Name}  ·  {reading.Detail}  ·  "
						+ (reading.Value is float value ? $"{value:0.0}°C" : "—"));
				}
				categories.Add(submenu);
			}
			if (categories.Count > 0)
			{
				categories.Add(new ToolStripSeparator());
			}
			for (int i = 0; i < categories.Count; i++)
			{
				menu.Items.Insert(i, categories[i]);
			}
			signIn.Checked = StartupRegistration.IsEnabled;
		};
	}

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
