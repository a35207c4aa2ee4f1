using System.Runtime.InteropServices;

/// <summary>The DPI mode the programs ask for (the .NET Framework has no HighDpiMode).</summary>
internal enum HighDpiMode
{
    PerMonitorV2,
}

/// <summary>Application.SetHighDpiMode as newer WinForms has it, for .NET Framework 4.8.</summary>
internal static class HighDpiModeExtensions
{
    private static readonly nint DpiAwarenessContextPerMonitorAwareV2 = -4;

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            mode == HighDpiMode.PerMonitorV2 && SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint context);
}
