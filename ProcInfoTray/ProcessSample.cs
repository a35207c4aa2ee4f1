namespace ProcInfoTray;

/// <summary>
/// One sample for the card: the busiest processes by average, and the whole machine's CPU use
/// now and on average, as fractions of all processors.
/// </summary>
internal sealed record ProcessSample(
    IReadOnlyList<ProcessUsage> Top, double TotalCpuFraction, double TotalAverageCpuFraction, int ProcessCount)
{
    /// <summary>
    /// With no rows, the card shows "Measuring…" until a real sample is set.
    /// </summary>
    public static ProcessSample Empty { get; } = new([], 0, 0, 0);
}
