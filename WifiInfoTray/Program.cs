using System.Net.NetworkInformation;

namespace WifiInfoTray;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var monitor = new NetworkMonitor(NetworkInterfaceType.Wireless80211);
        using var popup = new WifiPopup();
        // When HandleFlags handles a flag it returns true, and the program ends without a tray
        // icon.
        if (TrayHost.HandleFlags(args, IconFactory.SaveIco, () =>
            {
                // The first sample is discarded; the card is exported with the sample taken one
                // second later.
                monitor.Sample();
                Thread.Sleep(1000);
                popup.SetAdapters(monitor.Sample());
                return popup.RenderToBitmap();
            }))
        {
            return;
        }

        using var tray = new TrayHost("WifiInfoTray", IconFactory.CreateIcon, popup, popup.ShowNear, popup.Hide,
            pinned => popup.Pinned = pinned, () => popup.IsDraggingScrollbar, () => popup.SetAdapters(monitor.Sample()), 1000);
        // Closing from the card also clears the tray's pinned state.
        popup.CloseRequested += (_, _) => tray.SetPinned(false);
        Application.Run();
    }
}
