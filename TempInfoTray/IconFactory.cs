/*
 * Draws the tray artwork with GDI+ on a 32-unit grid scaled to any pixel size, and hands it out
 * either as an in-memory Icon or as a multi-size .ico file. Render is the single drawing routine.
 * CreateIcon passes its bitmap through a native icon handle, and SaveIco encodes one PNG frame per
 * size behind a hand-written icon directory. RoundedRect supplies the capsule shapes for the stem,
 * the red column and the mark.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace TempInfoTray;

internal static class IconFactory
{
	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool DestroyIcon(nint hIcon);

	/// <summary>
	/// Renders the artwork at the given size and returns it as an icon.
	/// </summary>
	public static Icon CreateIcon(int size)
	{
		using var bitmap = Render(size);
		// The wrapper from Icon.FromHandle does not own this native handle, so the clone is taken
		// before the finally block frees it with DestroyIcon.
		nint handle = bitmap.GetHicon();
		try
		{
			using Icon fromHandle = Icon.FromHandle(handle);
			return (Icon)fromHandle.Clone();
		}
		finally
		{
			DestroyIcon(handle);
		}
	}

	/// <summary>
	/// Draws on a 32-unit grid: a light thermometer with a dark rim, a red
	/// column and bulb, three ticks beside the stem, and a blue badge with a
	/// white mark at the lower right.
	/// </summary>
	public static Bitmap Render(int size)
	{
		var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
		using var graphics = Graphics.FromImage(bitmap);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		graphics.Clear(Color.Transparent);
		// Maps the 32-unit grid onto the bitmap. For example, at size 16 the factor is 0.5, so the
		// stem's left edge at 7.25 lands at 3.625 px.
		graphics.ScaleTransform(size / 32f, size / 32f);

		var outline = Color.FromArgb(30, 33, 40);
		var glass = Color.FromArgb(214, 218, 226);
		var bulbBounds = new RectangleF(4.5f, 18.5f, 12f, 12f);
		var stemBounds = new RectangleF(7.25f, 1.5f, 6.5f, 22f);

		// Winding fill keeps the region where the stem and bulb overlap filled, so both read as
		// one glass shape.
		using var body = new GraphicsPath(FillMode.Winding);
		using (GraphicsPath stem = RoundedRect(stemBounds, stemBounds.Width / 2f))
		{
			body.AddPath(stem, false);
		}

		body.AddEllipse(bulbBounds);
		using (var fill = new SolidBrush(glass))
		using (var rim = new Pen(outline, 2.4f))
		{
			// The rim is stroked before the fill, so the fill covers the inner half of the
			// 2.4-unit pen and the seam between stem and bulb; only the outer edge stays dark.
			graphics.DrawPath(rim, body);
			graphics.FillPath(fill, body);
		}

		var column = new RectangleF(9.25f, 8f, 2.5f, 15f);
		// Shrinks the 12x12 bulb by 2.4 on every side to 7.2x7.2 at (6.9, 20.9), leaving a ring of
		// glass around the red.
		RectangleF redBulb = RectangleF.Inflate(bulbBounds, -2.4f, -2.4f);
		// One vertical gradient, from orange at y 7 to red at y 31, is shared by the column and
		// the red bulb so their colours join without a step.
		using (var red = new LinearGradientBrush(
			new RectangleF(4f, 7f, 14f, 24f), Color.FromArgb(255, 150, 40),
			Color.FromArgb(225, 40, 35), 90f))
		using (GraphicsPath columnPath = RoundedRect(column, column.Width / 2f))
		{
			graphics.FillPath(red, columnPath);
			graphics.FillEllipse(red, redBulb);
		}

		using Pen tickPen = new(glass, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round },
			rimPen = new(outline, 3.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
		// Each tick gets a dark 3.4-unit pass and then a light 1.6-unit pass, leaving an outline
		// of (3.4 - 1.6) / 2 = 0.9 units on each side. The passes run as two loops so no outline
		// is drawn over a finished tick.
		float[] ticks = [5f, 9.5f, 14f];
		foreach (float y in ticks)
		{
			graphics.DrawLine(rimPen, 16.5f, y, 20.5f, y);
		}

		foreach (float y in ticks)
		{
			graphics.DrawLine(tickPen, 16.5f, y, 20.5f, y);
		}

		// The badge spans 18.5 to 31.5 and overlaps the bulb; it is drawn after it so it sits on
		// top.
		var badge = new RectangleF(18.5f, 18.5f, 13f, 13f);
		using (var blue = new LinearGradientBrush(
			badge, Color.FromArgb(64, 156, 255), Color.FromArgb(0, 92, 214),
			90f))
		using (var white = new Pen(Color.White, 1.4f))
		{
			graphics.FillEllipse(blue, badge);
			graphics.DrawEllipse(white, badge);
		}

		using (var mark = new SolidBrush(Color.White))
		{
			// The dot's centre (23.8 + 1.2 = 25) lines up with the bar's centre (23.95 + 1.05 =
			// 25).
			graphics.FillEllipse(mark, 23.8f, 20.8f, 2.4f, 2.4f);
			using GraphicsPath markBar = RoundedRect(
				new RectangleF(23.95f, 23.9f, 2.1f, 5.4f), .8f);
			graphics.FillPath(mark, markBar);
		}

		return bitmap;
	}

	/// <summary>
	/// Writes a multi-size .ico file whose frames are stored as PNG images.
	/// </summary>
	public static void SaveIco(string path)
	{
		int[] sizes = [16, 20, 24, 32, 48, 64, 256];
		var frames = new List<byte[]>(sizes.Length);
		foreach (int size in sizes)
		{
			using Bitmap bitmap = Render(size);
			using var png = new MemoryStream();
			bitmap.Save(png, ImageFormat.Png);
			frames.Add(png.ToArray());
		}

		using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
		using var writer = new BinaryWriter(file);
		// Icon directory header: a reserved zero, image type 1 for an icon, then the frame count.
		writer.Write((ushort)0);
		writer.Write((ushort)1);
		writer.Write((ushort)sizes.Length);
		// Frame data starts after the 6-byte header and one 16-byte entry per frame: 6 + 16 * 7 =
		// 118 for the seven sizes.
		int offset = 6 + 16 * sizes.Length;
		for (int index = 0; index < sizes.Length; index++)
		{
			// Width and height are single bytes, so 256 is written as 0.
			writer.Write((byte)(sizes[index] >= 256 ? 0 : sizes[index]));
			writer.Write((byte)(sizes[index] >= 256 ? 0 : sizes[index]));
			// Palette colour count 0, then a reserved zero.
			writer.Write((byte)0);
			writer.Write((byte)0);
			// One colour plane at 32 bits per pixel.
			writer.Write((ushort)1);
			writer.Write((ushort)32);
			// Byte length and absolute offset of this frame; the running offset relies on the
			// frames being written in the same order below.
			writer.Write(frames[index].Length);
			writer.Write(offset);
			offset += frames[index].Length;
		}

		foreach (byte[] frame in frames)
		{
			writer.Write(frame);
		}
	}

	internal static GraphicsPath RoundedRect(RectangleF r, float radius)
	{
		// Clamps the arc diameter to the shorter side. A radius of half the width gives round
		// ends: the 6.5x22 stem with radius 3.25 gets 6.5-unit semicircles.
		float length = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
		var path = new GraphicsPath();
		// A zero or negative radius, or an empty rectangle, yields a plain rectangle.
		if (length <= 0)
		{
			path.AddRectangle(r);
			return path;
		}

		// The four corner arcs are added clockwise from the top-left, and CloseFigure joins the
		// last arc back to the first.
		path.AddArc(r.X, r.Y, length, length, 180, 90);
		path.AddArc(r.Right - length, r.Y, length, length, 270, 90);
		path.AddArc(r.Right - length, r.Bottom - length, length, length, 0, 90);
		path.AddArc(r.X, r.Bottom - length, length, length, 90, 90);
		path.CloseFigure();
		return path;
	}
}
