namespace ProcInfoTray;

/// <summary>
/// One process's CPU use for a sample window: <see cref="CpuFraction"/> for this window alone,
/// <see cref="AverageCpuFraction"/> smoothed over time, plus its memory use.
/// </summary>
internal sealed record ProcessUsage(int Pid, string Name, double CpuFraction, double AverageCpuFraction, long MemoryBytes);
