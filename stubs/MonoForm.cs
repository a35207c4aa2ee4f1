// Stand-in, built only off Windows: Mono's WinForms has no Control.DeviceDpi, Form.OnDpiChanged or
// DpiChangedEventArgs (.NET Framework 4.7). This global-namespace Form supplies them so the popups
// compile and run unchanged; Mono never changes DPI, so OnDpiChanged is never raised.

/// <summary>A WinForms Form with the .NET Framework 4.7 DPI members that Mono lacks.</summary>
internal class Form : System.Windows.Forms.Form
{
    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        using Graphics screen = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(screen.DpiX);
    });

    /// <summary>The screen's DPI.</summary>
    public new int DeviceDpi => ScreenDpi.Value;

    protected virtual void OnDpiChanged(DpiChangedEventArgs e)
    {
    }
}

/// <summary>The event data of <see cref="Form.OnDpiChanged"/>.</summary>
internal sealed class DpiChangedEventArgs : EventArgs
{
}
