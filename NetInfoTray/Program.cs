using System.Net.NetworkInformation;

namespace NetInfoTray;

internal static class Program
{
    /// <summary>The Ethernet family; loopback and tunnels are other types.</summary>
    internal static readonly NetworkInterfaceType[] EthernetTypes =
    [
        NetworkInterfaceType.Ethernet, NetworkInterfaceType.GigabitEthernet, NetworkInterfaceType.FastEthernetT,
        NetworkInterfaceType.FastEthernetFx, NetworkInterfaceType.Ethernet3Megabit,
    ];

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var monitor = new NetworkMonitor(EthernetTypes);
        using var popup = new NetPopup();
        void Sample()
        {
            List<AdapterInfo> adapters = monitor.Sample();
            popup.SetAdapters(adapters, adapters.Count);
        }

        // When HandleFlags returns true, Main returns here and no tray icon is ever created.
        if (TrayHost.HandleFlags(args, IconFactory.SaveIco, () =>
            {
                Sample();
                Thread.Sleep(1000);
                Sample();
                return popup.RenderToBitmap();
            }))
        {
            return;
        }

        using var tray = new TrayHost("NetInfoTray", IconFactory.CreateIcon, popup, popup.ShowNear, popup.Hide,
            pinned => popup.Pinned = pinned, () => popup.IsDraggingScrollbar, Sample, 1000);
        // Closing the popup unpins through the tray, so the tray's pinned state and popup.Pinned
        // stay in step.
        popup.CloseRequested += (_, _) => tray.SetPinned(false);
        Application.Run();
    }
}
