namespace ProcInfoTray;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var sampler = new ProcessSampler();
        using var popup = new ProcessPopup();
        if (TrayHost.HandleFlags(args, IconFactory.SaveIco, () =>
            {
                // The first call only seeds history and yields no rows. The one a second later
                // gives rates over that one-second gap.
                sampler.Sample();
                Thread.Sleep(1000);
                popup.SetSample(sampler.Sample());
                return popup.RenderToBitmap();
            }))
        {
            return;
        }

        using var tray = new TrayHost("ProcInfoTray", IconFactory.CreateIcon, popup, popup.ShowNear, popup.Hide,
            pinned => popup.Pinned = pinned, () => false, () => popup.SetSample(sampler.Sample()), 1000);
        Application.Run();
    }
}
