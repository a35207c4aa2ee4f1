/*
 * Tests the network tray's adapter listing, throughput tracking, rate and link-speed formatting,
 * and the graph strip on both the Ethernet and Wi-Fi cards. The net and wifi extern aliases load
 * two assemblies that each define NetInfoTray types. The Wi-Fi card therefore gets its own
 * AdapterInfo and Throughput values, built from the same sample history. Each graph test renders a
 * card with an empty history, renders it again with History, and then looks for any changed pixel
 * in the graph strip.
 */
extern alias net;
extern alias wifi;
using System.Drawing;
using System.Net.NetworkInformation;
using net::NetInfoTray;
using Xunit;

namespace Tests;

public class NetInfoTrayTests
{
    /// <summary>
    /// Sixty samples that rise step by step. Entry i (1 to 60) is i × 4096 down and i × 1024 up, so
    /// the last entry is 245760 down and 61440 up.
    /// </summary>
    private static readonly Throughput[] History = Enumerable.Range(1, 60).Select(i => new Throughput(i * 4096.0, i * 1024.0)).ToArray();

    [Fact]
    public void ListsThisMachinesEthernetAdaptersWithoutLoopback()
    {
        NetworkInterfaceType[] ethernet = net::NetInfoTray.Program.EthernetTypes;
        // Assert.Equal on the two name sequences also checks their order, so Sample must list
        // adapters in the order GetAllNetworkInterfaces returns them.
        List<AdapterInfo> adapters = new NetworkMonitor(ethernet).Sample();
        Assert.NotEmpty(adapters);
        Assert.Equal(
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => ethernet.Contains(adapter.NetworkInterfaceType)).Select(adapter => adapter.Name),
            adapters.Select(adapter => adapter.Name));
        Assert.DoesNotContain(adapters, adapter => adapter.Name == "lo");
        Assert.All(adapters, adapter => Assert.Equal("Ethernet", adapter.Kind));
    }

    [Fact]
    public void ThroughputComesFromTheCountersChangeAndHistoryKeepsSixtySamples()
    {
        var monitor = new NetworkMonitor();
        var start = new DateTime(2026, 1, 1);
        // The first reading for an adapter has no earlier counters, so Current is default. Two
        // seconds later the first counter is 4096 higher and the second 1024 higher, which gives
        // 2048 and 512 bytes per second.
        Assert.Equal(default, monitor.Track("eth0", 1000, 500, start).Current);
        var (current, history) = monitor.Track("eth0", 1000 + 4096, 500 + 1024, start.AddSeconds(2));
        Assert.Equal(new Throughput(2048, 512), current);
        Assert.Equal([current], history);

        // Seconds 3 to 79 add 77 more samples, more than HistoryLength keeps. The first counter
        // grows by 100 each second while the second holds at 500, so the newest sample is (100,
        // 0).
        for (int second = 3; second < 80; second++)
        {
            (_, history) = monitor.Track("eth0", 1000 + 4096 + second * 100, 500, start.AddSeconds(second));
        }
        Assert.Equal(NetworkMonitor.HistoryLength, history.Count);
        Assert.Equal(new Throughput(100, 0), history[history.Count - 1]);
    }

    [Theory]
    [InlineData(0, "0 B/s")]
    [InlineData(1023, "1023 B/s")]
    [InlineData(1024, "1 KiB/s")]
    [InlineData(65536, "64 KiB/s")]
    [InlineData(1536 * 1024, "1.5 MiB/s")]
    [InlineData(1 << 30, "1 GiB/s")]
    public void FormatRateUsesBinaryUnits(double bytesPerSecond, string expected) =>
        Assert.Equal(expected, NetworkMonitor.FormatRate(bytesPerSecond));

    [Theory]
    [InlineData(-1, "")]
    [InlineData(0, "")]
    [InlineData(10_000, "10 Kbps")]
    [InlineData(100_000_000, "100 Mbps")]
    [InlineData(1_000_000_000, "1 Gbps")]
    [InlineData(2_500_000_000, "2.5 Gbps")]
    public void FormatLinkSpeedNamesTheUnit(long bitsPerSecond, string expected) =>
        Assert.Equal(expected, NetworkMonitor.FormatLinkSpeed(bitsPerSecond));

    [Fact]
    public void EthernetCardDrawsAnAdaptersGraph()
    {
        using var popup = new NetPopup();
        popup.SetAdapters([Adapter([])], 1);
        using Bitmap idle = popup.RenderToBitmap();
        popup.SetAdapters([Adapter(History)], 1);
        using Bitmap busy = popup.RenderToBitmap();
        // Only rows 110 to 139 across the full width are compared, between the empty and the
        // filled history.
        Assert.True(Pictures.Differs(idle, busy, new Rectangle(0, 110, busy.Width, 30))); // the graph strip
    }

    [Fact]
    public void WifiCardDrawsAnAdaptersGraph()
    {
        using var popup = new wifi::WifiInfoTray.WifiPopup();
        popup.SetAdapters([WifiAdapter([])]);
        using Bitmap idle = popup.RenderToBitmap();
        popup.SetAdapters([WifiAdapter(History)]);
        using Bitmap busy = popup.RenderToBitmap();
        Assert.True(Pictures.Differs(idle, busy, new Rectangle(0, 110, busy.Width, 30)));
    }

    /// <summary>
    /// Link speed is 1 Gbps. Current is the newest history entry, or default when the history is
    /// empty.
    /// </summary>
    private static AdapterInfo Adapter(Throughput[] history) =>
        new("eth0", "Test adapter", "Ethernet", true, 1_000_000_000, ["192.0.2.1"], history.LastOrDefault(), history);

    /// <summary>
    /// Builds the same card data for the wifi assembly's own types, with Current's up rate set to
    /// 0.
    /// </summary>
    private static wifi::NetInfoTray.AdapterInfo WifiAdapter(Throughput[] history) =>
        new("wlan0", "Test adapter", "Wi-Fi", true, 300_000_000, ["192.0.2.1"],
            new(history.LastOrDefault().Down, 0), history.Select(t => new wifi::NetInfoTray.Throughput(t.Down, t.Up)).ToArray());
}
