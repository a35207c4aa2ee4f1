using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace Tests;

/// <summary>What the tests share: comparing rendered cards, running a built program, finding the repository.</summary>
internal static class Pictures
{
    public static string Repository { get; } = FindRepository();

    /// <summary>True when any pixel inside <paramref name="area"/> differs between the two renders.</summary>
    public static bool Differs(Bitmap before, Bitmap after, Rectangle area)
    {
        // The area must lie inside both bitmaps, since GetPixel throws outside them. An empty area
        // gives false.
        for (int y = area.Top; y < area.Bottom; y++)
        {
            for (int x = area.Left; x < area.Right; x++)
            {
                if (before.GetPixel(x, y) != after.GetPixel(x, y))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Runs a built program beside the tests and returns its exit code.</summary>
    public static int Run(string program, string arguments, string? hwmon = null)
    {
        // The program is looked up beside the test assembly. UseShellExecute must be false for
        // EnvironmentVariables to take effect.
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), arguments)
        {
            UseShellExecute = false,
        };
        if (hwmon is not null)
        {
            info.EnvironmentVariables["TRAYTOOLS_HWMON"] = hwmon;
        }
        using Process process = Process.Start(info)!;
        // A program that hangs fails the test after a minute instead of stalling the run.
        Assert.True(process.WaitForExit(60_000), $"{program} {arguments} did not end");
        return process.ExitCode;
    }

    private static string FindRepository()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs")))
        {
            // Trimming the trailing separator keeps GetDirectoryName from returning the same
            // folder.
            folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!;
        }
        return folder;
    }
}
