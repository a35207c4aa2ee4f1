using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace ProcInfoTray;

/// <summary>
/// Draws the app icon with System.Drawing so no binary .ico needs to live in source control:
/// a dark rounded tile with pale gray pins on every side, a green CPU chip, a blue disc and a
/// small white switch. It is built in memory and handed to WinForms.
/// </summary>
internal static class IconFactory
{
    /// <summary>
    /// Writes a multi-size .ico (PNG-encoded frames) to the given path.
    /// </summary>
    public static void SaveIco(string path)
    {
        int[] sizes = [16, 20, 24, 32, 48, 64, 256];
        var frames = new List<byte[]>();
        foreach (int size in sizes)
        {
            using Bitmap bitmap = Render(size);
            using var frame = new MemoryStream();
            bitmap.Save(frame, ImageFormat.Png);
            frames.Add(frame.ToArray());
        }

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)0);            // reserved
        writer.Write((ushort)1);            // icon type
        writer.Write((ushort)sizes.Length);

        // The first frame starts after the 6-byte header and one 16-byte entry per size: with 7
        // sizes, 6 + 16 * 7 = 118.
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            // The entry's width and height are single bytes that cannot hold 256, so 0 stands for
            // 256.
            writer.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));   // width (0 == 256)
            writer.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));   // height
            writer.Write((byte)0);          // palette
            writer.Write((byte)0);          // reserved
            writer.Write((ushort)1);        // color planes
            writer.Write((ushort)32);       // bits per pixel
            // Size and offset are 4-byte ints, so each entry is 1+1+1+1+2+2+4+4 = 16 bytes, which
            // matches the 16 used in the offset start.
            writer.Write(frames[i].Length);
            writer.Write(offset);
            offset += frames[i].Length;
        }

        // Frames must be written in the same order as their entries, so that each offset computed
        // above lands on its own frame.
        foreach (byte[] frame in frames)
        {
            writer.Write(frame);
        }
    }

    public static Icon CreateIcon(int size)
    {
        using Bitmap bitmap = Render(size);
        // GetHicon allocates a handle that the Icon from FromHandle does not own. The finally
        // frees it even if cloning throws.
        nint hicon = bitmap.GetHicon();
        try
        {
            // Clone so the Icon owns an independent handle and we can free the GDI one.
            using var fromHandle = Icon.FromHandle(hicon);
            return (Icon)fromHandle.Clone();
        }
        finally
        {
            DestroyIcon(hicon);
        }
    }

    public static Bitmap Render(int size)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);

        // All geometry is designed on a 32x32 canvas and scaled up.
        g.ScaleTransform(size / 32f, size / 32f);

        // Pale gray pins: short ticks around the tile on all four sides.
        using (var pinBrush = new SolidBrush(Color.FromArgb(214, 218, 226)))
        {
            for (int i = 0; i < 4; i++)
            {
                // Four pins per side, 5 units apart. The last one spans 22.3 to 24.7, so the set
                // sits centred on the 32-unit canvas.
                float lo = 7.3f + i * 5.0f;
                g.FillRectangle(pinBrush, lo, 0.5f, 2.4f, 5f);    // top
                g.FillRectangle(pinBrush, lo, 26.5f, 2.4f, 5f);   // bottom
                g.FillRectangle(pinBrush, 0.5f, lo, 5f, 2.4f);    // left
                g.FillRectangle(pinBrush, 26.5f, lo, 5f, 2.4f);   // right
            }
        }

        // Dark tile.
        var tile = new RectangleF(4.5f, 4.5f, 23f, 23f);
        using (GraphicsPath path = RoundedRect(tile, 3f))
        using (var tileBrush = new LinearGradientBrush(tile, Color.FromArgb(66, 72, 84), Color.FromArgb(30, 33, 40), 60f))
        using (var tilePen = new Pen(Color.FromArgb(214, 218, 226), 1.4f))
        {
            // The tile is drawn after the pins, so it covers their inner ends: the top pins reach
            // 5.5 and the tile starts at 4.5.
            g.FillPath(tileBrush, path);
            g.DrawPath(tilePen, path);
        }

        // Green CPU chip.
        var chip = new RectangleF(10f, 10f, 12f, 12f);
        using (GraphicsPath path = RoundedRect(chip, 1.5f))
        using (var chipBrush = new LinearGradientBrush(chip, Color.FromArgb(90, 225, 120), Color.FromArgb(30, 150, 70), 60f))
        {
            g.FillPath(chipBrush, path);
        }

        // Blue disc over the chip's lower right corner.
        var disc = new RectangleF(14.5f, 14.5f, 17f, 17f);
        using (var discBrush = new LinearGradientBrush(disc, Color.FromArgb(64, 156, 255), Color.FromArgb(0, 92, 214), 90f))
        using (var discRing = new Pen(Color.White, 1.6f))
        {
            g.FillEllipse(discBrush, disc);
            g.DrawEllipse(discRing, disc);
        }

        // Motherboard-style "reset switch": a small white dot with a tiny bar underneath it.
        using (var switchBrush = new SolidBrush(Color.White))
        {
            // The switch is drawn last so it sits on top of the disc.
            g.FillEllipse(switchBrush, 21.4f, 17.4f, 3.2f, 3.2f);
            using GraphicsPath bar = RoundedRect(new RectangleF(21.6f, 21.8f, 2.8f, 7.2f), 1f);
            g.FillPath(switchBrush, bar);
        }

        return bitmap;
    }

    internal static GraphicsPath RoundedRect(RectangleF r, float radius)
    {
        // The diameter is capped at the shorter side so the corner arcs never overlap. A 2.8-wide
        // bar with radius 1 gets d = 2.
        float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
        var path = new GraphicsPath();
        // A zero or negative radius, or an empty rectangle, gives a plain rectangle instead of
        // zero-size arcs.
        if (d <= 0f)
        {
            path.AddRectangle(r);
            return path;
        }
        // Corners are added clockwise from top-left. CloseFigure joins consecutive arcs with
        // straight edges.
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);
}
