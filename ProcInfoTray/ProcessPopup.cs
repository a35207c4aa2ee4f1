using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ProcInfoTray;

/// <summary>
/// A small borderless card that lists the most CPU-hungry processes, shown while hovering the
/// tray icon. It never takes focus, so passing the cursor over it does not dismiss it.
/// </summary>
internal sealed class ProcessPopup : Form
{
    /// <summary>
    /// Sizes here are in 96-DPI pixels. S() scales them to the current DeviceDpi.
    /// </summary>
    private const int BaseWidth = 400;
    private const int Pad = 14;
    private const int HeaderHeight = 30;
    private const int ColumnHeaderHeight = 18;
    private const int RowHeight = 30;
    private const int ScreenMargin = 8;
    private const int LayoutWeight = 3;
    private const int PercentWidth = 52;
    private const int MemoryWidth = 72;
    private const int ColumnGap = 8;

    private const int WsExTopmost = 0x00000008;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    private const int CsDropShadow = 0x00020000;

    // Heat gradient for the usage bars: green (low) -> yellow (mid) -> red.
    private static readonly Color UsageGreen = Color.FromArgb(40, 190, 70);
    private static readonly Color UsageYellow = Color.FromArgb(250, 210, 30);
    private static readonly Color UsageRed = Color.FromArgb(230, 45, 40);

    private static readonly Color PinnedBorderColor = Color.FromArgb(64, 156, 255);

    // The two palettes. There is no in-app theme choice: the card always matches the
    // Windows light/dark setting, which is sampled each time it is shown.
    private static readonly Color LightBackground = Color.FromArgb(249, 249, 251);
    private static readonly Color LightBorder = Color.FromArgb(196, 198, 206);
    private static readonly Color LightText = Color.FromArgb(26, 27, 31);
    private static readonly Color LightDimText = Color.FromArgb(92, 95, 106);
    private static readonly Color LightTrack = Color.FromArgb(220, 222, 229);

    private static readonly Color DarkBackground = Color.FromArgb(30, 31, 36);
    private static readonly Color DarkBorder = Color.FromArgb(78, 80, 90);
    private static readonly Color DarkText = Color.FromArgb(240, 241, 244);
    private static readonly Color DarkDimText = Color.FromArgb(165, 168, 178);
    private static readonly Color DarkTrack = Color.FromArgb(58, 60, 68);

    // Palette in effect, tracked so the card can repaint on a system theme change.
    private Color BackgroundColor, BorderColor, TextColor, DimTextColor, TrackColor;
    /// <summary>
    /// Lets SyncTheme skip work when the theme is unchanged. ReadableUsageColor also reads it to
    /// choose the darker text colors.
    /// </summary>
    private bool _lightTheme;

    private Point _anchor;
    private bool _pinned;
    private ProcessSample _sample = ProcessSample.Empty;

    public ProcessPopup()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        Text = PopupLayout.Title(LayoutWeight, "ProcInfoTray");
        PopupZOrder.KeepOnTop(this);

        ApplyTheme(IsSystemLightTheme());

        // With Opaque and AllPaintingInWmPaint there is no background erase, so Draw must cover
        // the whole client area itself, which its Clear does.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.Opaque
            | ControlStyles.UserPaint,
            true);
        UpdateSize();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Pinned
    {
        get => _pinned;
        set
        {
            _pinned = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Show() does not take focus from the foreground window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // A tool window stays out of Alt+Tab, and WS_EX_NOACTIVATE keeps clicks from
            // activating the card.
            cp.ExStyle |= WsExToolWindow | WsExNoActivate | WsExTopmost;
            // CS_DROPSHADOW gives the popup an OS drop shadow without changing its client area.
            cp.ClassStyle |= CsDropShadow;
            return cp;
        }
    }

    /// <summary>
    /// 1.0 at 96 DPI and 1.5 at 144 DPI, so S(400) gives 600 at 144 DPI.
    /// </summary>
    private float Dpi => DeviceDpi / 96f;

    private int S(float value) => (int)Math.Round(value * Dpi);

    /// <summary>Applies the light or dark palette and repaints the card.</summary>
    public void ApplyTheme(bool light)
    {
        _lightTheme = light;
        if (light)
        {
            BackgroundColor = LightBackground;
            BorderColor = LightBorder;
            TextColor = LightText;
            DimTextColor = LightDimText;
            TrackColor = LightTrack;
        }
        else
        {
            BackgroundColor = DarkBackground;
            BorderColor = DarkBorder;
            TextColor = DarkText;
            DimTextColor = DarkDimText;
            TrackColor = DarkTrack;
        }

        BackColor = BackgroundColor;
        Invalidate();
    }

    /// <summary>True when Windows is set to its light app theme.</summary>
    public static bool IsSystemLightTheme()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // SystemUsesLightTheme wins. AppsUseLightTheme is read only when the first value is
            // absent. A missing key or a non-int value counts as dark.
            object? value = key?.GetValue("SystemUsesLightTheme") ?? key?.GetValue("AppsUseLightTheme");
            return value is int light && light != 0;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false; // default to dark when the value cannot be read
        }
    }

    /// <summary>Re-reads the Windows theme and repaints if it changed.</summary>
    private void SyncTheme()
    {
        // Called from ShowNear, so a theme change made while the card was hidden shows up on the
        // next hover.
        bool light = IsSystemLightTheme();
        if (light != _lightTheme)
        {
            ApplyTheme(light);
        }
    }

    public void SetSample(ProcessSample sample)
    {
        // Resize only when the number of ranked rows changes; otherwise just repaint.
        bool sizeChanged = sample.Top.Count != _sample.Top.Count;
        _sample = sample;
        if (sizeChanged)
        {
            UpdateSize();
            // Reposition the resized card and let the other popups reflow around it.
            if (Visible)
            {
                PositionNear(_anchor);
                PopupLayout.NotifyOthers(Handle);
            }
        }
        Invalidate();
    }

    public new void Hide()
    {
        // This hides Form.Hide rather than overriding it. Calls made through a Form reference skip
        // the slide-out and hide at once.
        CardAnimation.SlideOutAndHide(this, base.Hide);
    }

    /// <summary>
    /// Shows (or repositions) the card near the supplied screen point. The OS keeps it
    /// topmost, so no show/hide toggling is needed to restack it.
    /// </summary>
    public void ShowNear(Point anchor)
    {
        CardAnimation.CancelClose(this);
        SyncTheme();
        PositionNear(anchor);
        if (!Visible)
        {
            Show();
            // Let the other popups reflow around this one.
            PopupLayout.NotifyOthers(Handle);
        }
    }

    public Bitmap RenderToBitmap()
    {
        // No alpha channel is needed, because Draw clears with the opaque background. The size is
        // the current DPI-scaled Width and Height.
        var bitmap = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using Graphics graphics = Graphics.FromImage(bitmap);
        Draw(graphics);
        return bitmap;
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        // Size goes through S(), so it has to be recomputed whenever DeviceDpi changes.
        UpdateSize();
        Invalidate();
    }

    /// <summary>
    /// How many process rows fit in the fixed card height.
    /// </summary>
    public static int RowCapacity { get; } = Math.Max(
        1,
        (PopupLayout.StandardHeight96 - Pad - HeaderHeight - 6 - ColumnHeaderHeight) / RowHeight);

    protected override void OnPaint(PaintEventArgs e)
    {
        Draw(e.Graphics);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs the window handle, so it runs only once the handle exists.
        PopupLayout.AllowFromOtherProcesses(Handle);
    }

    protected override void WndProc(ref Message m)
    {
        // The relayout message is acted on only while visible, and it is still passed on to base.
        if (m.Msg == PopupLayout.RelayoutMessage && Visible)
        {
            // A sibling popup's geometry changed; reposition this card.
            PositionNear(_anchor);
        }
        base.WndProc(ref m);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Reading Handle would create a handle, so a card that was never shown does not notify
        // anyone.
        if (!Visible && IsHandleCreated)
        {
            // A card leaving reflows the cards under it.
            PopupLayout.NotifyOthers(Handle);
        }
    }

    /// <summary>
    /// The result is always opaque; alpha is dropped. t is expected in 0..1.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        (int)Math.Round(a.R + (b.R - a.R) * t),
        (int)Math.Round(a.G + (b.G - a.G) * t),
        (int)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>
    /// At 96 DPI the card is 400 wide by StandardHeight96 tall, and both dimensions scale with DPI.
    /// </summary>
    private void UpdateSize()
    {
        // Fixed height = standard max; the content sits at the top and the bottom of the
        // card is empty filler, so cards never differ in height or clip.
        Size = new Size(S(BaseWidth), S(PopupLayout.StandardHeight96));
    }

    private void PositionNear(Point anchor)
    {
        // Kept so that SetSample resizes and relayout messages can reposition the card later.
        _anchor = anchor;
        // Shared placement rule for all popups, clear of the screen edge by the margin.
        Point target = PopupLayout.PlaceSelf(Handle, LayoutWeight, Size, ScreenMargin);

        // The card glides to its new position.
        CardAnimation.MoveTo(this, target);
    }

    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackgroundColor);
        using var borderPen = new Pen(_pinned ? PinnedBorderColor : BorderColor);
        // A 1-px pen on DrawRectangle covers one pixel past width and height, so Width - 1 and
        // Height - 1 keep the border inside the card.
        g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);

        using var headerFont = new Font("Segoe UI", 13f * Dpi, FontStyle.Bold, GraphicsUnit.Point);
        using var rowFont = new Font("Segoe UI", 12.5f * Dpi, FontStyle.Bold, GraphicsUnit.Point);
        using var smallFont = new Font("Segoe UI", 12f * Dpi, FontStyle.Regular, GraphicsUnit.Point);

        const TextFormatFlags single = TextFormatFlags.NoPadding
            | TextFormatFlags.NoPrefix
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis;

        int left = S(Pad);
        int contentWidth = Width - 2 * S(Pad);
        var header = new Rectangle(left, S(10f), contentWidth, S(20f));
        TextRenderer.DrawText(g, "Top Processes", headerFont, header, TextColor, BackgroundColor,
            single);
        // Totals are fractions of all processors, so 100% means every core is busy. A process seen
        // for the first time counts toward procs but not toward the CPU figures.
        string summary = $"CPU {_sample.TotalAverageCpuFraction * 100:0}% avg · " +
                         $"{_sample.TotalCpuFraction * 100:0}% now" +
                         $"  ·  {_sample.ProcessCount} procs";
        // This shares the header rectangle with the title, right-aligned. A long summary can reach
        // into the title.
        TextRenderer.DrawText(g, _pinned ? $"pinned  ·  {summary}" : summary, smallFont,
            header, DimTextColor, BackgroundColor, TextFormatFlags.NoPadding
            | TextFormatFlags.NoPrefix
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.Right);

        using (var dividerPen = new Pen(TrackColor))
        {
            g.DrawLine(dividerPen, left, S(36f), left + contentWidth, S(36f));
        }

        // The first sample has no rows, so this placeholder stays until a second sample arrives.
        if (_sample.Top.Count == 0)
        {
            var placeholder = new Rectangle(left, S(62f), contentWidth, S(20f));
            TextRenderer.DrawText(g, "Measuring…", smallFont, placeholder, DimTextColor,
                BackgroundColor, single);
            return;
        }

        // Column geometry, right to left: Now, Avg, Memory; the process name takes the rest.
        int cpuRight = left + contentWidth - S(PercentWidth);
        int avgLeft = cpuRight - S(ColumnGap) - S(PercentWidth);
        int memoryLeft = avgLeft - S(ColumnGap) - S(MemoryWidth);
        // At 96 DPI contentWidth is 372, which gives cpuRight 334, avgLeft 274, memoryLeft 194 and
        // nameWidth 172.
        int nameWidth = memoryLeft - S(ColumnGap) - left;

        using var columnHeaderFont = new Font("Segoe UI", 10.5f * Dpi, FontStyle.Regular, GraphicsUnit.Point);
        int columnTop = S(40f);
        // The header follows AverageWindow, so with 30 seconds it reads "Avg 30s".
        int windowSeconds = (int)ProcessSampler.AverageWindow.TotalSeconds;
        TextRenderer.DrawText(g, "Process", columnHeaderFont, new Rectangle(left, columnTop, nameWidth, S(16f)),
            DimTextColor, BackgroundColor, single);
        TextRenderer.DrawText(g, "Memory", columnHeaderFont, new Rectangle(memoryLeft, columnTop, S(MemoryWidth), S(16f)),
            DimTextColor, BackgroundColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        TextRenderer.DrawText(g, $"Avg {windowSeconds}s", columnHeaderFont, new Rectangle(avgLeft, columnTop, S(PercentWidth), S(16f)),
            DimTextColor, BackgroundColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        TextRenderer.DrawText(g, "Now", columnHeaderFont, new Rectangle(cpuRight, columnTop, S(PercentWidth), S(16f)),
            DimTextColor, BackgroundColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);

        for (int i = 0; i < _sample.Top.Count; i++)
        {
            ProcessUsage usage = _sample.Top[i];
            // Row i starts at 62 + 30i in 96-DPI units. RowCapacity is (StandardHeight96 - 68) /
            // 30, so the last row slot ends at least 6 units above the card bottom.
            int top = S(62 + i * RowHeight);

            var nameRect = new Rectangle(left, top, nameWidth, S(18f));
            TextRenderer.DrawText(g, usage.Name, rowFont, nameRect, TextColor, BackgroundColor,
                single);

            var memoryRect = new Rectangle(memoryLeft, top, S(MemoryWidth), S(18f));
            TextRenderer.DrawText(g, ProcessSampler.FormatSize(usage.MemoryBytes), smallFont, memoryRect,
                DimTextColor, BackgroundColor, TextFormatFlags.NoPadding
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.Right);

            var avgRect = new Rectangle(avgLeft, top, S(PercentWidth), S(18f));
            // One decimal place, so 0.0123 shows as "1.2%".
            TextRenderer.DrawText(g, $"{usage.AverageCpuFraction * 100:0.0}%", rowFont, avgRect,
                ReadableUsageColor(usage.AverageCpuFraction), BackgroundColor, TextFormatFlags.NoPadding
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.Right);

            var cpuRect = new Rectangle(cpuRight, top, S(PercentWidth), S(18f));
            TextRenderer.DrawText(g, $"{usage.CpuFraction * 100:0.0}%", smallFont, cpuRect,
                ReadableUsageColor(usage.CpuFraction), BackgroundColor, TextFormatFlags.NoPadding
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.Right);

            // The track spans the full card width: the solid fill is the average and the
            // marker is the current value.
            var rowBar = new RectangleF(left, top + S(21f), contentWidth, S(4f));
            DrawBar(g, rowBar, usage.AverageCpuFraction);
            // The marker is drawn after the bar so it stays visible over the fill.
            DrawNowMarker(g, rowBar, usage.CpuFraction);
        }
    }

    private Color ReadableUsageColor(double fraction)
    {
        Color vivid = UsageColor(fraction);
        // On light backgrounds the color is pulled 35% toward black. Yellow (250, 210, 30) becomes
        // about (162, 136, 20).
        if (!_lightTheme)
        {
            return vivid;
        }
        // The fixed heat colors keep roughly constant lightness, so on a light background
        // they dip toward a muddy olive on yellow. Darken them for small-text legibility.
        return Lerp(vivid, Color.Black, 0.35);
    }

    /// <summary>
    /// Heat color for a resource fraction: green at low use, ramping to yellow at 50% and
    /// on to red at 100%, clamped at the red end.
    /// </summary>
    public static Color UsageColor(double fraction)
    {
        // A fraction of 0.25 lands halfway between green and yellow, and 0.75 halfway between
        // yellow and red.
        fraction = Math.Clamp(fraction, 0d, 1d);
        return fraction < 0.5
            ? Lerp(UsageGreen, UsageYellow, fraction * 2d)
            : Lerp(UsageYellow, UsageRed, (fraction - 0.5) * 2d);
    }

    private void DrawNowMarker(Graphics g, RectangleF track, double fraction)
    {
        // Kept inside the track's horizontal extent, so an idle process shows a marker
        // hugging the left end.
        float width = Math.Max(2f, S(2));
        // The marker is centred on the value, then clamped to lie wholly inside the track. On a
        // 372-wide track at x 14, a value of 0.5 with width 2 gives x = 199.
        float x = track.X + (float)(track.Width * Math.Clamp(fraction, 0d, 1d)) - width / 2f;
        x = Math.Clamp(x, track.X, track.Right - width);
        // The marker extends 2 px above and below the track.
        var marker = new RectangleF(x, track.Y - S(2), width, track.Height + S(4));
        using var markerBrush = new SolidBrush(TextColor);
        g.FillRectangle(markerBrush, marker);
    }

    private void DrawBar(Graphics g, RectangleF track, double fraction)
    {
        float radius = track.Height / 2f;
        using GraphicsPath path = IconFactory.RoundedRect(track, radius);
        using (var backBrush = new SolidBrush(TrackColor))
        {
            g.FillPath(backBrush, path);
        }

        // Fills under 1 px are skipped. Fractions above 1 are cut off by the track clip below.
        float fillWidth = (float)(track.Width * fraction);
        if (fillWidth < 1f)
        {
            return;
        }

        // Green at 0%, yellow at 50%, red at 100%, clipped to a rounded fill.
        var gradientRect = RectangleF.Inflate(track, 1f, 1f);
        // The gradient spans the whole track rather than the filled part, so a 25% fill ends
        // between green and yellow and never shows red. The inflate keeps edge pixels inside the
        // brush rectangle.
        using var fillBrush = new LinearGradientBrush(gradientRect, UsageGreen, UsageRed, LinearGradientMode.Horizontal);
        var blend = new ColorBlend
        {
            Colors = [UsageGreen, UsageYellow, UsageRed],
            Positions = [0f, 0.5f, 1f],
        };
        fillBrush.InterpolationColors = blend;

        // The clip is restored afterwards so it does not carry over to later rows.
        GraphicsState state = g.Save();
        g.SetClip(path);
        // The clip is the rounded track intersected with the fill width, so the left end is
        // rounded and the right edge is a straight cut.
        g.IntersectClip(new RectangleF(track.X, track.Y, fillWidth, track.Height));
        g.FillRectangle(fillBrush, gradientRect);
        g.Restore(state);
    }
}
