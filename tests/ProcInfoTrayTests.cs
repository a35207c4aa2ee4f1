/*
 * Tests the process sampler against this machine and against made-up counters, its size
 * formatting, and that the card changes once a sample is set. The made-up path feeds Sample a list
 * of processes with their total processor time, plus a timestamp. This lets the averages be
 * checked exactly.
 */
extern alias proc;
using System.Diagnostics;
using System.Drawing;
using proc::ProcInfoTray;
using Xunit;

namespace Tests;

public class ProcInfoTrayTests
{
    [Fact]
    public void SamplerRanksABusyProcess()
    {
        var sampler = new ProcessSampler();
        Assert.Empty(sampler.Sample().Top); // nothing to compare with yet: "Measuring…"
        // Spins for 1.5 seconds so this process keeps one core busy between the two samples. The
        // check below asks for more than half of one core, expressed as a share of all processors.
        for (DateTime end = DateTime.UtcNow.AddSeconds(1.5); DateTime.UtcNow < end;)
        {
        }

        ProcessSample sample = sampler.Sample();
        ProcessUsage self = Assert.Single(sample.Top, row => row.Pid == Process.GetCurrentProcess().Id);
        Assert.True(self.CpuFraction > 0.5 / Environment.ProcessorCount, $"{self.CpuFraction}");
        Assert.True(self.MemoryBytes > 0);
        Assert.True(sample.ProcessCount > sample.Top.Count);
    }

    [Fact]
    public void AverageCoversTheWindowAndExitedProcessesDropOut()
    {
        var sampler = new ProcessSampler();
        var start = new DateTime(2026, 1, 1);
        double window = ProcessSampler.AverageWindow.TotalSeconds, cores = Environment.ProcessorCount;
        // BusySeconds is scaled by the core count, so a process busy for one window's worth of
        // seconds reads as a fraction of 1 of the whole machine.
        ProcessSample At(double second, params (int Pid, double BusySeconds)[] processes) => sampler.Sample(
            processes.Select(p => (p.Pid, $"p{p.Pid}", TimeSpan.FromSeconds(p.BusySeconds * cores), 1024L)),
            start.AddSeconds(second));

        Assert.Empty(At(0, (1, 0), (2, 0)).Top);
        // Process 1 is busy on every processor for one window, process 2 on half of them throughout.
        ProcessSample first = At(window, (1, window), (2, window / 2));
        Assert.Equal([1, 2], first.Top.Select(row => row.Pid));
        // The total is 1 for process 1 plus 0.5 for process 2.
        Assert.Equal(1.5, first.TotalCpuFraction, 6);

        // Then process 1 idles: over the last window its average is zero, and it ranks below process 2.
        ProcessSample second = At(2 * window, (1, window), (2, window));
        Assert.Equal([2, 1], second.Top.Select(row => row.Pid));
        // Process 1's total time is unchanged, which gives 0. Process 2 goes from window/2 to
        // window, which gives 0.5.
        Assert.Equal(0, second.Top[1].AverageCpuFraction, 6);
        Assert.Equal(0.5, second.TotalAverageCpuFraction, 6);

        // Process 1 is no longer listed, so it leaves both Top and the process count.
        ProcessSample third = At(3 * window, (2, 1.5 * window));
        Assert.Equal([2], third.Top.Select(row => row.Pid));
        Assert.Equal(1, third.ProcessCount);
    }

    /// <summary>
    /// Units step by 1024: 1024 bytes show as 1.0 KB and 1536 KiB as 1.5 MB, while 150 MiB shows no
    /// decimal.
    /// </summary>
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1.0 KB")]
    [InlineData(1536 * 1024, "1.5 MB")]
    [InlineData(150L << 20, "150 MB")]
    [InlineData(1L << 30, "1.0 GB")]
    public void FormatSizeUsesBinaryUnits(long bytes, string expected) =>
        Assert.Equal(expected, ProcessSampler.FormatSize(bytes));

    [Fact]
    public void CardDrawsTheRankedRows()
    {
        using var popup = new ProcessPopup();
        using Bitmap measuring = popup.RenderToBitmap();
        popup.SetSample(new ProcessSample([new ProcessUsage(1, "busy", 0.9, 0.8, 1 << 20)], 0.9, 0.8, 1));
        using Bitmap drawn = popup.RenderToBitmap();
        Assert.Equal(popup.Size, drawn.Size);
        Assert.True(Pictures.Differs(measuring, drawn, new Rectangle(0, 40, drawn.Width, 48))); // column heads, first row
    }
}
