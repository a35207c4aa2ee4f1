using System.ComponentModel;
using System.Diagnostics;

namespace ProcInfoTray;

/// <summary>
/// Samples every process's CPU time: its use since the last sample and its average over
/// <see cref="AverageWindow"/>, as fractions of all processors, plus its working set.
/// A process seen for the first time has nothing to compare with and gets no row yet.
/// </summary>
internal sealed class ProcessSampler
{
    /// <summary>
    /// Keyed by pid, with each queue ordered oldest first. The whole map is replaced every sample,
    /// so exited processes are forgotten.
    /// </summary>
    private Dictionary<int, Queue<(DateTime At, TimeSpan Cpu)>> _history = [];

    /// <summary>The span the "Avg" column averages over.</summary>
    public static TimeSpan AverageWindow { get; } = TimeSpan.FromSeconds(30);

    /// <summary>A byte count in binary units, as the Memory column shows it: "812 KB", "1.4 GB".</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = 0;
        // Stops at TB. For example, 1536 becomes "1.5 KB", and values under 1024 stay whole bytes.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Values of 100 or more drop the decimal, as in "812 KB".
        return value >= 100 || unit == 0 ? $"{value:0} {units[unit]}" : $"{value:0.0} {units[unit]}";
    }

    public ProcessSample Sample()
    {
        var processes = new List<(int, string, TimeSpan, long)>();
        foreach (Process process in Process.GetProcesses())
        {
            // Each Process is disposed, even when reading it throws.
            using (process)
            {
                try
                {
                    processes.Add((process.Id, process.ProcessName, process.TotalProcessorTime, process.WorkingSet64));
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Exited, or access denied: it drops out.
                }
            }
        }

        return Sample(processes, DateTime.UtcNow);
    }

    internal ProcessSample Sample(IEnumerable<(int Pid, string Name, TimeSpan Cpu, long MemoryBytes)> processes, DateTime now)
    {
        var history = new Dictionary<int, Queue<(DateTime At, TimeSpan Cpu)>>();
        var rows = new List<ProcessUsage>();
        foreach (var process in processes)
        {
            // CPU time lower than the last recorded value means a different process now has this
            // pid, so its history restarts.
            if (!_history.TryGetValue(process.Pid, out var times) || process.Cpu < times.Last().Cpu)
            {
                times = new Queue<(DateTime At, TimeSpan Cpu)>(); // new, or the pid was reused
            }

            // Entries older than the window are dropped, but at least one always remains. The
            // average therefore spans up to 30 s, or the gap since the single remaining entry.
            while (times.Count > 1 && now - times.Peek().At > AverageWindow)
            {
                times.Dequeue();
            }

            // A process seen for the first time only seeds its history, so the very first Sample
            // returns no rows.
            if (times.Count > 0)
            {
                var (lastAt, lastCpu) = times.Last();
                var (firstAt, firstCpu) = times.Peek();
                // 2 s of CPU over 1 s of wall time on 4 processors gives 0.5.
                rows.Add(new ProcessUsage(process.Pid, process.Name, Fraction(process.Cpu - lastCpu, now - lastAt),
                    Fraction(process.Cpu - firstCpu, now - firstAt), process.MemoryBytes));
            }

            times.Enqueue((now, process.Cpu));
            history[process.Pid] = times;
        }

        _history = history;
        // Rows are ranked by average, with ties broken by current use, and cut to RowCapacity. The
        // totals still sum every row, not just the ones shown.
        return new ProcessSample(
            rows.OrderByDescending(row => row.AverageCpuFraction).ThenByDescending(row => row.CpuFraction)
                .Take(ProcessPopup.RowCapacity).ToList(),
            rows.Sum(row => row.CpuFraction),
            rows.Sum(row => row.AverageCpuFraction),
            history.Count);
    }

    /// <summary>
    /// A zero or negative wall time, such as a repeated timestamp or the clock stepping back,
    /// yields 0 instead of dividing by zero.
    /// </summary>
    private static double Fraction(TimeSpan cpu, TimeSpan wall) =>
        wall <= TimeSpan.Zero ? 0 : cpu.TotalSeconds / (wall.TotalSeconds * Environment.ProcessorCount);
}
