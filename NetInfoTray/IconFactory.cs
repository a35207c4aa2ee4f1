using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace NetInfoTray;

/// <summary>
/// The tray icon of NetInfoTray and WifiInfoTray, drawn in memory. Their own art is not here yet:
/// a plain placeholder stands in, a dark rounded tile with a blue dot.
/// </summary>
internal static class IconFactory
{
    public static Icon CreateIcon(int size)
    {
        using Bitmap bitmap = Render(size);
        // GetHicon makes a handle the bitmap does not own, and Icon.FromHandle does not take it
        // over. The clone is returned so the handle can be destroyed in finally.
        nint handle = bitmap.GetHicon();
        try
        {
            using var fromHandle = Icon.FromHandle(handle);
            return (Icon)fromHandle.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    /// <summary>Writes a multi-size .ico (PNG-encoded frames) to the given path.</summary>
    public static void SaveIco(string path)
    {
        // Each size is rendered from the same 32-unit design rather than scaled from one frame.
        int[] sizes = [16, 20, 24, 32, 48, 64, 256];
        var frames = new List<byte[]>();
        foreach (int size in sizes)
        {
            using Bitmap bitmap = Render(size);
            using var frame = new MemoryStream();
            bitmap.Save(frame, ImageFormat.Png);
            frames.Add(frame.ToArray());
        }

        using var writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write));
        writer.Write((ushort)0); // reserved
        writer.Write((ushort)1); // icon type
        writer.Write((ushort)sizes.Length);
        // The header is 6 bytes and each directory entry is 16 bytes. With 7 sizes the first PNG
        // starts at byte 118.
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            // Width and height are one byte each, where 0 means 256.
            writer.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i])); // width (0 == 256)
            writer.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i])); // height
            writer.Write((ushort)0); // palette, reserved
            writer.Write((ushort)1); // color planes
            writer.Write((ushort)32); // bits per pixel
            writer.Write(frames[i].Length);
            writer.Write(offset);
            offset += frames[i].Length;
        }

        // Frames follow the directory in the same order, so each offset written above points at
        // its frame.
        frames.ForEach(writer.Write);
    }

    public static Bitmap Render(int size)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        // Coordinates below are in a 32 x 32 design; at size 16 every length halves.
        g.ScaleTransform(size / 32f, size / 32f);
        using (GraphicsPath tile = RoundedRect(new RectangleF(2f, 2f, 28f, 28f), 5f))
        using (var tileBrush = new SolidBrush(Color.FromArgb(48, 52, 62)))
        {
            g.FillPath(tileBrush, tile);
        }

        using var dot = new SolidBrush(Color.FromArgb(64, 156, 255));
        g.FillEllipse(dot, 10f, 10f, 12f, 12f);
        return bitmap;
    }

    internal static GraphicsPath RoundedRect(RectangleF r, float radius) => ProcInfoTray.IconFactory.RoundedRect(r, radius);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);
}
