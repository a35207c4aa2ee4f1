/*
 * Tests the temperature side against hwmon folder trees made in the temp folder. It covers
 * TemperatureMonitor reading through its worker program, SensorReader's choice of one reading per
 * chip, per-minute history, sign-in registration and the card's graph strip. MakeTree writes name,
 * temp{n}_input and optional temp{n}_label files for each chip. UseTree points this process's
 * TRAYTOOLS_HWMON environment variable at the result. PollUntilSampled keeps calling Poll until it
 * reports a sample.
 */
extern alias temp;
using System.Diagnostics;
using System.Drawing;
using temp::TempInfoTray;
using Xunit;

namespace Tests;

/// <summary>The tests that point TRAYTOOLS_HWMON at a made hwmon tree; one class, so they run one at a time.</summary>
public class TempInfoTrayTests
{
    /// <summary>
    /// The worker is the TempInfoTray assembly itself, and the monitor is given its path.
    /// </summary>
    private static readonly string Worker = typeof(TempPopup).Assembly.Location;

    [Fact]
    public void MonitorReadsTheMadeTreeThroughTheWorker()
    {
        // Input values are millidegrees, so 54250 becomes 54.25. The acpitz reading has no label
        // file, so its name gets "Temperature 1" from its index.
        UseTree(("k10temp", [("Tctl", 54250)]), ("nvme", [("Composite Temperature", 41000)]), ("acpitz", [(null, 27800)]));
        using var monitor = new TemperatureMonitor(Worker, TimeSpan.FromSeconds(20));
        Assert.True(PollUntilSampled(monitor));
        Assert.Equal(["k10temp", "nvme", "acpitz  ·  Temperature 1"], monitor.Sensors.Select(sensor => sensor.Name));
        Assert.Equal([54.25f, 41f, 27.8f], monitor.Sensors.Select(sensor => sensor.Current!.Value));
        Assert.Equal([SensorCategory.Cpu, SensorCategory.Storage, SensorCategory.Other], monitor.Readings.Select(r => r.Category));
        Assert.Equal("CPU  ·  Tctl", monitor.Sensors[0].Detail);
        Assert.Null(monitor.Status);
    }

    [Fact]
    public void AGroupThatStopsAnsweringIsSkipped()
    {
        string tree = UseTree(("coretemp", [("Package", 50000)]), ("nvme", [("Composite Temperature", 41000)]));
        // Replaces the first chip's only input with a named pipe that has no writer. Reading it
        // blocks, so the monitor's 3-second timeout has to end the wait.
        File.Delete(Path.Combine(tree, "hwmon0", "temp1_input"));
        Process.Start("mkfifo", Path.Combine(tree, "hwmon0", "temp1_input"))!.WaitForExit(); // reading it hangs
        using var monitor = new TemperatureMonitor(Worker, TimeSpan.FromSeconds(3));
        Assert.True(PollUntilSampled(monitor));
        Assert.Equal(["nvme"], monitor.Sensors.Select(sensor => sensor.Name));
        Assert.Equal("Cpu sensors stopped answering and are skipped.", monitor.Status);
    }

    [Fact]
    public void ReaderPrefersNamedValidReadingsThenTheFirstValidOne()
    {
        // The expected details keep Package rather than Core 0 or the 200 °C CPU Package. They
        // keep Sensor 1 rather than the 0 °C Composite or the later Sensor 2.
        UseTree(("coretemp", [("Core 0", 45000), ("CPU Package", 200000), ("Package", 50000)]),
            ("nvme", [("Composite", 0), ("Sensor 1", 38000), ("Sensor 2", 39000)]));
        // An empty set and a callback that ignores its argument.
        using var reader = new SensorReader(new HashSet<string>(), _ => { });
        Assert.Equal(["CPU  ·  Package", "Drive  ·  Sensor 1"], reader.Read().Select(reading => reading.Detail));
    }

    [Fact]
    public void HistoryKeepsASlotAMinuteWithNaNWhereNoReadingCame()
    {
        using var monitor = new TemperatureMonitor(Worker, TimeSpan.FromSeconds(20));
        var start = new DateTime(2026, 1, 1);
        // Every reading uses the same path, so each Apply updates one sensor's history.
        SensorReading Reading(float? value) => new("/hwmon0/temperature/1", "cpu", "CPU", SensorCategory.Cpu, value);
        monitor.Apply([Reading(40)], start);
        monitor.Apply([Reading(44)], start.AddSeconds(30)); // same minute: the slot takes the later value
        // The null reading and the missing minute 2 leave NaN slots. Average and maximum skip
        // them: (44 + 60) / 2 = 52.
        monitor.Apply([Reading(null)], start.AddMinutes(1));
        monitor.Apply([Reading(60)], start.AddMinutes(3));
        TempSensor sensor = Assert.Single(monitor.Sensors);
        Assert.Equal([44f, float.NaN, float.NaN, 60f], sensor.History);
        Assert.Equal(52f, sensor.Average);
        Assert.Equal(60f, sensor.Maximum);

        // Two hours later the history stays at HistoryLength slots, and the earlier readings no
        // longer count toward the average, which leaves 50.
        monitor.Apply([Reading(50)], start.AddHours(2));
        sensor = Assert.Single(monitor.Sensors);
        Assert.Equal(TemperatureMonitor.HistoryLength, sensor.History.Count);
        Assert.Equal(50f, sensor.Average);
    }

    [Fact]
    public void SignInRegistrationGoesThroughTheTaskScheduler()
    {
        // SCHTASKS_DIR and PATH are set so that the schtasks program found first is the one in the
        // repository's stubs/schtasks folder. That program keeps its tasks as files in a new temp
        // folder.
        string tasks = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(Pictures.Repository, "stubs", "schtasks") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Assert.False(StartupRegistration.IsEnabled);
        Assert.True(StartupRegistration.SetEnabled(true));
        Assert.True(StartupRegistration.IsEnabled);
        Assert.Contains("<LogonTrigger>", File.ReadAllText(Directory.GetFiles(tasks).Single()));
        Assert.True(StartupRegistration.SetEnabled(false));
        Assert.False(StartupRegistration.IsEnabled);
        Assert.Throws<IOException>(() => StartupRegistration.SetEnabled(false)); // no such task
    }

    [Fact]
    public void CardDrawsEachSensorsGraph()
    {
        using var popup = new TempPopup();
        // A sensor with no readings and an empty history gives the blank card to compare against.
        popup.SetSensors([new TempSensor("cpu", "CPU", null, null, null, [])]);
        using Bitmap empty = popup.RenderToBitmap();
        // The NaN between 40 and 70 marks a minute with no reading.
        popup.SetSensors([new TempSensor("cpu", "CPU", 60, 50, 70, [40, float.NaN, 70])]);
        using Bitmap drawn = popup.RenderToBitmap();
        Assert.True(Pictures.Differs(empty, drawn, new Rectangle(0, 84, drawn.Width, 24))); // the graph strip
    }

    private static bool PollUntilSampled(TemperatureMonitor monitor)
    {
        // Checks every 100 ms for up to 40 seconds, and returns false if no sample came.
        for (DateTime end = DateTime.UtcNow.AddSeconds(40); DateTime.UtcNow < end; Thread.Sleep(100))
        {
            if (monitor.Poll())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Makes an hwmon tree and points TRAYTOOLS_HWMON at it.</summary>
    private static string UseTree(params (string Chip, (string? Label, int Milli)[] Temps)[] chips)
    {
        string tree = MakeTree(chips);
        Environment.SetEnvironmentVariable("TRAYTOOLS_HWMON", tree);
        return tree;
    }

    /// <summary>Makes an hwmon tree, one chip folder per entry.</summary>
    internal static string MakeTree(params (string Chip, (string? Label, int Milli)[] Temps)[] chips)
    {
        // Each call gets a fresh folder, so trees from different tests never mix.
        string tree = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        for (int i = 0; i < chips.Length; i++)
        {
            string folder = Directory.CreateDirectory(Path.Combine(tree, $"hwmon{i}")).FullName;
            File.WriteAllText(Path.Combine(folder, "name"), chips[i].Chip + "\n");
            for (int n = 1; n <= chips[i].Temps.Length; n++)
            {
                // Numbering starts at 1, so temp1_input holds the first entry's millidegrees.
                File.WriteAllText(Path.Combine(folder, $"temp{n}_input"), $"{chips[i].Temps[n - 1].Milli}\n");
                // A null label writes no label file.
                if (chips[i].Temps[n - 1].Label is { } label)
                {
                    File.WriteAllText(Path.Combine(folder, $"temp{n}_label"), label + "\n");
                }
            }
        }
        return tree;
    }
}
