using System.ComponentModel;
using System.Diagnostics;

namespace TempInfoTray;

internal static partial class Program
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

	private const string MutexName = @"Local\TrayTools.TempInfoTray";
	private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);

	[STAThread]
	private static void Main(string[] args)
	{
		// Worker mode is checked before any WinForms setup, because the worker process only talks
		// over its standard streams.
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
				// Polls every 100 ms until the first answer arrives or AnswerTimeout runs out. The
				// bitmap then shows whatever sensors and status were reached.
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
		// Only a process started by "Restart as administrator" waits for the old instance to exit.
		// A plain second launch returns at once.
		owned = owned || (restarted && WaitForPreviousInstance(mutex));
		HoldInstanceLock(restarted, ref owned);
		if (!owned)
		{
			return;
		}

		using var monitor = new TemperatureMonitor(Application.ExecutablePath, AnswerTimeout);
		TrayHost? tray = null;
		// `tray` is declared first so the tick callback can refer to it. It is still null until
		// this constructor returns, which the `tray is { ... }` test covers.
		using var host = tray = new TrayHost("TempInfoTray", IconFactory.CreateIcon, popup, popup.ShowNear, popup.Hide,
			pinned => popup.Pinned = pinned, () => popup.IsDraggingScrollbar, () =>
			{
				if (monitor.Poll())
				{
					popup.SetSensors(monitor.Sensors);
					// Not while the menu is open, and not as it opens: Mono places it by its old size.
					if (tray is { Menu.Visible: false })
					{
						ShowReadings(tray.Menu, monitor.Readings);
					}
				}
				popup.SetStatus(monitor.Status);
			}, 2000);
		popup.CloseRequested += (_, _) => tray.SetPinned(false);
		AddMenu(tray);
		Application.Run();
		// Called on the thread that acquired the mutex, which a release requires.
		mutex.ReleaseMutex();
	}

	/// Off Windows, where named mutexes are not shared between processes, a stand-in holds
	/// the single-instance lock; <paramref name="wait"/> waits for a previous instance.
	static partial void HoldInstanceLock(bool wait, ref bool owned);

	/// "Start at sign-in" and "Restart as administrator", above Exit.
	private static void AddMenu(TrayHost tray)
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
				// Exits only once the elevated process has started. That process waits on the
				// mutex until this one is gone.
				tray.Exit();
			}
			catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
			{
				// The UAC prompt was dismissed: keep running.
			}
		};

		// These items go above the items already in the menu. ShowReadings later inserts its
		// tagged items above these.
		tray.Menu.Items.Insert(0, signIn);
		tray.Menu.Items.Insert(1, restart);
		tray.Menu.Items.Insert(2, new ToolStripSeparator());
		tray.Menu.Opening += (_, _) => signIn.Checked = StartupRegistration.IsEnabled;
	}

	/// Lists the readings at the top of the menu, one submenu per category, each row with the
	/// reading's name, detail and temperature.
	private static void ShowReadings(ContextMenuStrip menu, IReadOnlyList<SensorReading> readings)
	{
		// Removes the previous readings, recognised by their Tag, from the top. The loop stops at
		// the first untagged item added by AddMenu.
		while (menu.Items[0].Tag is nameof(ShowReadings))
		{
			menu.Items.RemoveAt(0);
		}

		var items = new List<ToolStripItem>();
		// Submenus follow the order of SensorCategory's values.
		foreach (var group in readings.GroupBy(reading => reading.Category).OrderBy(group => group.Key))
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
			items.Add(submenu);
		}
		// With no readings, no separator is added, so nothing tagged is left at the top.
		if (items.Count > 0)
		{
			items.Add(new ToolStripSeparator());
		}
		for (int i = 0; i < items.Count; i++)
		{
			items[i].Tag = nameof(ShowReadings);
			menu.Items.Insert(i, items[i]);
		}
	}
}
