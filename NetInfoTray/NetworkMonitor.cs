using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetInfoTray;

/// <summary>
/// Lists the adapters of the given interface types, connected or not, with their throughput
/// from the byte counters' change since the last sample.
/// </summary>
internal sealed class NetworkMonitor(params NetworkInterfaceType[] types)
{
    /// <summary>Samples kept per adapter: the graphs draw 60 columns.</summary>
    public const int HistoryLength = 60;

    /// <summary>
    /// Keyed by adapter Id: the last byte counters, when they were read, and the rate history.
    /// </summary>
    private readonly Dictionary<string, (long Received, long Sent, DateTime At, List<Throughput> History)> _counters = [];

    /// <summary>A rate in binary units: "512 B/s", "64 KiB/s", "1.5 MiB/s".</summary>
    public static string FormatRate(double bytesPerSecond)
    {
        string[] units = ["B/s", "KiB/s", "MiB/s", "GiB/s"];
        int unit = 0;
        // This stops at GiB/s, so larger rates stay in GiB/s.
        while (bytesPerSecond >= 1024 && unit < units.Length - 1)
        {
            bytesPerSecond /= 1024;
            unit++;
        }

        // "0.#" keeps at most one decimal: 1536 gives "1.5 KiB/s" and 1024 gives "1 KiB/s".
        return $"{bytesPerSecond:0.#} {units[unit]}";
    }

    /// <summary>A link speed such as "100 Mbps" or "2.5 Gbps"; empty when it is unknown.</summary>
    public static string FormatLinkSpeed(long bitsPerSecond) => bitsPerSecond switch
    {
        <= 0 => "",
        >= 1_000_000_000 => $"{bitsPerSecond / 1e9:0.#} Gbps",
        >= 1_000_000 => $"{bitsPerSecond / 1e6:0.#} Mbps",
        >= 1_000 => $"{bitsPerSecond / 1e3:0.#} Kbps",
        _ => $"{bitsPerSecond} bps",
    };

    public List<AdapterInfo> Sample()
    {
        DateTime now = DateTime.UtcNow;
        var adapters = new List<AdapterInfo>();
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            // With no types given, nothing is listed.
            if (!types.Contains(adapter.NetworkInterfaceType))
            {
                continue;
            }

            IPv4InterfaceStatistics statistics = adapter.GetIPv4Statistics();
            // Keyed by Id, so a renamed adapter keeps its history.
            var (current, history) = Track(adapter.Id, statistics.BytesReceived, statistics.BytesSent, now);
            adapters.Add(new AdapterInfo(
                adapter.Name,
                adapter.Description,
                adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet",
                adapter.OperationalStatus == OperationalStatus.Up,
                Math.Max(0, adapter.Speed), // -1 where it is unknown
                adapter.GetIPProperties().UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => address.Address.ToString())
                    .ToList(),
                current,
                history));
        }

        return adapters;
    }

    /// <summary>
    /// The rate since the adapter's last sample, added to its history; the first sample of an
    /// adapter has nothing to compare with and reads zero.
    /// </summary>
    internal (Throughput Current, IReadOnlyList<Throughput> History) Track(string id, long received, long sent, DateTime now)
    {
        var current = default(Throughput);
        // On first sight of an adapter, its counters become the baseline, the rate reads zero and
        // no history entry is added.
        if (!_counters.TryGetValue(id, out var last))
        {
            last = (received, sent, now, []);
        }
        else if (now > last.At)
        {
            // This branch runs only when the clock moved forward, so seconds is above zero.
            // Otherwise the counters are replaced and nothing is recorded.
            double seconds = (now - last.At).TotalSeconds;
            // A counter that went down reads zero, not a negative rate. Example: 3,000,000 more
            // bytes received over 2 s is 1,500,000 B/s.
            current = new Throughput(Math.Max(0, received - last.Received) / seconds, Math.Max(0, sent - last.Sent) / seconds);
            last.History.Add(current);
            // Drops the oldest entries beyond 60; with one added per call, this removes at most
            // one.
            last.History.RemoveRange(0, Math.Max(0, last.History.Count - HistoryLength));
        }

        _counters[id] = (received, sent, now, last.History);
        // Returns a copy, so the caller's list does not change on the next Track.
        return (current, last.History.ToArray());
    }
}
