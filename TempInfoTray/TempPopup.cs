using System.Drawing.Drawing2D;

namespace TempInfoTray;

/// <summary>Floating card listing every temperature sensor with a warming-to-hot gradient per line.</summary>
internal sealed class TempPopup : Form
{
    // Metrics in 96-DPI pixels; multiply with S() for the current screen DPI.
    private const int BaseWidth = 400;
    private const int Pad = 14;
    private const int HeaderHeight = 30;
    private const int ScreenMargin = 8;
    private const int LayoutWeight = 2;

    // Each sensor block, measured down from its name line:
    //   name   | current temperature (18 px)
    //   detail | avg/max line (16 px, 20 px down)
    //   graph (24 px, 40 px down)
    private const int RowGap = 12;
    private const int LineHeight = 18;
    private const int GraphTop = 40;
    private const int GraphHeight = 24;
    /// <summary>
    /// 40 + 24 + 12 = 76 px per sensor. The last row drops its gap, so 3 sensors take 3 × 76 − 12 =
    /// 216 px at 96 DPI.
    /// </summary>
    private const int RowHeight = GraphTop + GraphHeight + RowGap;
    private const int EmptyRowHeight = 30;

    // Optional status notice below the list, separated from it by a rule.
    private const int FooterHeight = 52;

    // Slim scrollbar at the card's right edge, drawn only when the sensors overflow.
    private const int ScrollbarWidth = 6;
    private const int ScrollbarGutter = 12;
    private const int MinThumbHeight = 24;
    private const int WheelStep = 48;

    // Temperature gradient: cool up to 45 °C, to warm at 70 °C, to hot at 90 °C and above.
    private const float GraphMin = 20f;
    /// <summary>
    /// Also the 90 °C point where TempColor reaches the hot colour, and the lowest graph ceiling.
    /// </summary>
    private const float GraphMinTop = 90f;
    private static readonly Color PinnedBorderColor = Color.FromArgb(0x40, 0x9C, 0xFF);
    private static readonly Color CoolColor = Color.FromArgb(0x28, 0xBE, 0x46);
    private static readonly Color WarmColor = Color.FromArgb(0xFA, 0xD2, 0x1E);
    private static readonly Color HotColor = Color.FromArgb(0xE6, 0x2D, 0x28);

    private Color BackgroundColor;
    private Color BorderColor;
    private Color TextColor;
    private Color DimTextColor;
    private Color TrackColor; // card background for the graphs
    private bool _lightTheme;
    private IReadOnlyList<TempSensor> _sensors = [];
    private bool _hasSample;
    private string? _status;
    private Point _anchor;
    private bool _pinned;
    private int _contentHeight;
    private int _viewportHeight;
    private int _scrollOffset;
    private bool _draggingThumb;
    private int _dragGrabOffset;
    private bool _mouseDownOnScrollbar;

    public event EventHandler? CloseRequested;

    /// <summary>True while the user drags the scrollbar thumb.</summary>
    public bool IsDraggingScrollbar => _draggingThumb;

    private bool CanScroll => _contentHeight > _viewportHeight;
    private int MaxScroll => Math.Max(0, _contentHeight - _viewportHeight);

    // The sensor list starts just below the header rule.
    private int ViewportTop => S(HeaderHeight + 14);

    public TempPopup()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // No WinForms autoscaling: every metric is scaled by S() from DeviceDpi, and scaling twice
        // would enlarge the card.
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        Text = PopupLayout.Title(LayoutWeight, "TempInfoTray");
        PopupZOrder.KeepOnTop(this);
        ApplyTheme(IsSystemLightTheme());
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw, true);
        UpdateSize();
    }

    /// <summary>Shows a note in the card's footer, separated from the card by a rule.</summary>
    public void SetStatus(string? status)
    {
        _status = status;
        UpdateSize();
        Invalidate();
    }

    /// <summary>True when the card is pinned: drawn with a blue border and marked in the header.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Pinned
    {
        get => _pinned;
        set
        {
            _pinned = value;
            Invalidate();
        }
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x08000088; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
            cp.ClassStyle |= 0x20000; // CS_DROPSHADOW
            return cp;
        }
    }

    private float Dpi => DeviceDpi / 96f;

    /// <summary>
    /// At 144 DPI, S(14) = 21.
    /// </summary>
    private int S(float value) => (int)Math.Round(value * Dpi);

    /// <summary>Colors the card for a light or dark desktop theme, matching the tray menus.</summary>
    public void ApplyTheme(bool light)
    {
        _lightTheme = light;
        BackgroundColor = light ? Color.FromArgb(249, 249, 251) : Color.FromArgb(30, 31, 36);
        BorderColor = light ? Color.FromArgb(196, 198, 206) : Color.FromArgb(78, 80, 90);
        TextColor = light ? Color.FromArgb(26, 27, 31) : Color.FromArgb(240, 241, 244);
        DimTextColor = light ? Color.FromArgb(92, 95, 106) : Color.FromArgb(165, 168, 178);
        TrackColor = light ? Color.FromArgb(220, 222, 229) : Color.FromArgb(58, 60, 68);
        BackColor = BackgroundColor;
        Invalidate();
    }

    /// <summary>Reads whether Windows is using its light theme for apps.</summary>
    public static bool IsSystemLightTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Taskbar/tray theme first: that is what this popup matches.
            var value = key?.GetValue("SystemUsesLightTheme") ?? key?.GetValue("AppsUseLightTheme");
            // A missing value or a non-integer value counts as the dark theme.
            return value is int light && light != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or System.IO.IOException)
        {
            // An unreadable key also falls back to the dark theme.
            return false;
        }
    }

    private void SyncTheme()
    {
        var light = IsSystemLightTheme();
        if (light != _lightTheme)
            ApplyTheme(light);
    }

    /// <summary>Updates the card with a fresh sample.</summary>
    public void SetSensors(IReadOnlyList<TempSensor> sensors)
    {
        _sensors = sensors;
        _hasSample = true;
        UpdateSize();
        Invalidate();
    }

    /// <summary>Slides the card away, then hides it.</summary>
    public new void Hide() => CardAnimation.SlideOutAndHide(this, base.Hide);

    /// <summary>Shows the card next to a tray anchor point, back in the resting state.</summary>
    public void ShowNear(Point anchor)
    {
        CardAnimation.CancelClose(this); // a reopen must not be cut short by a lingering slide-out
        SyncTheme();
        // Scroll position is reset only when the card opens fresh. Re-anchoring a visible card
        // keeps it.
        if (!Visible)
            _scrollOffset = 0;
        _anchor = anchor;
        UpdateSize();
        PositionNear(anchor);
        if (!Visible)
        {
            Show();
            PopupLayout.NotifyOthers(Handle);
        }
    }

    /// <summary>Renders the current card to a bitmap (same content as the on-screen popup).</summary>
    public Bitmap RenderToBitmap()
    {
        // 24 bits without alpha. Draw clears to the background colour, so every pixel is set.
        var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        Draw(g);
        return bmp;
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        UpdateSize();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        PopupLayout.AllowFromOtherProcesses(Handle);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == PopupLayout.RelayoutMessage && Visible)
            PositionNear(_anchor);
        base.WndProc(ref m);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Tells the other popups when this one hides. The handle check avoids creating a window
        // just to send the notice.
        if (!Visible && IsHandleCreated)
            PopupLayout.NotifyOthers(Handle);
    }

    /// <summary>
    /// `t` is expected in 0..1. Alpha is dropped, so the result is always opaque.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        (int)Math.Round(a.R + (b.R - a.R) * t),
        (int)Math.Round(a.G + (b.G - a.G) * t),
        (int)Math.Round(a.B + (b.B - a.B) * t));

    private int FooterPixels => _status == null ? 0 : S(FooterHeight);

    // The card takes the standard popup height, capped to the screen; sensors that
    // do not fit in the list scroll.
    private void UpdateSize()
    {
        var sensorCount = _sensors.Count;
        // An empty list still reserves one short row for the "Reading sensors…" or "No sensors"
        // line.
        _contentHeight = sensorCount == 0 ? S(EmptyRowHeight) : S(sensorCount * RowHeight - RowGap);
        var chrome = S(HeaderHeight + Pad + 10) + FooterPixels;
        var maxCard = Screen.FromPoint(_anchor).WorkingArea.Height - 2 * ScreenMargin;
        var maxViewport = maxCard - chrome;
        // The viewport is the standard popup height minus header and footer, cut to fit the
        // working area, and never shorter than one empty row.
        _viewportHeight = Math.Max(S(EmptyRowHeight), Math.Min(S(PopupLayout.StandardHeight96) - chrome, maxViewport));
        // Clamped again after resizing, so a shorter list never leaves the offset past the end.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, MaxScroll);
        var newSize = new Size(S(BaseWidth), chrome + _viewportHeight);
        // Only a real size change repositions the card and notifies the other popups.
        if (newSize == Size) return;
        Size = newSize;
        if (Visible)
        {
            PositionNear(_anchor);
            PopupLayout.NotifyOthers(Handle); // this card's size is one of the layout's inputs
        }
    }

    // The thin scrollbar at the card's right edge, trough plus thumb; the wider invisible
    // strip around it keeps the clicks in OnMouseDown so they never close the card.
    private Rectangle ScrollTrackRect => new(
        Width - S(Pad) - S(ScrollbarWidth) + S(4),
        ViewportTop,
        S(ScrollbarWidth),
        _viewportHeight);

    private Rectangle ScrollThumbRect
    {
        get
        {
            var track = ScrollTrackRect;
            // The thumb is sized to the visible fraction, with a 24 px minimum. Track 300,
            // viewport 300, content 600 gives 150. The long keeps the product from overflowing.
            var thumbHeight = Math.Max(S(MinThumbHeight),
                (int)((long)track.Height * _viewportHeight / Math.Max(1, _contentHeight)));
            thumbHeight = Math.Min(thumbHeight, track.Height);
            var travel = track.Height - thumbHeight;
            // When MaxScroll is 0 the thumb stays at the top, so the division below is never by
            // zero.
            var thumbTop = MaxScroll == 0 ? track.Top : track.Top + (int)((long)travel * _scrollOffset / MaxScroll);
            return new Rectangle(track.Left, thumbTop, track.Width, thumbHeight);
        }
    }

    /// <summary>
    /// The hit area reaches 6 px left of the track and on to the right edge, and counts only while
    /// the list can scroll.
    /// </summary>
    private bool IsOnScrollbar(Point p) =>
        CanScroll && p.X >= ScrollTrackRect.Left - S(6) &&
        p.Y >= ViewportTop && p.Y < ViewportTop + _viewportHeight;

    private void ScrollTo(int offset)
    {
        offset = Math.Clamp(offset, 0, MaxScroll);
        if (offset == _scrollOffset) return;
        _scrollOffset = offset;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!CanScroll) return;
        // One wheel notch is a Delta of 120, so it moves S(48) px. A positive delta scrolls up.
        ScrollTo(_scrollOffset - e.Delta * S(WheelStep) / 120);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Recorded for every button, so OnMouseClick can tell a scrollbar press from a click meant
        // to close the card.
        _mouseDownOnScrollbar = IsOnScrollbar(e.Location);
        if (!_mouseDownOnScrollbar || e.Button != MouseButtons.Left) return;
        var thumb = ScrollThumbRect;
        if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
        {
            _draggingThumb = true;
            // Keeping where the thumb was grabbed stops it from jumping so its top meets the
            // cursor.
            _dragGrabOffset = e.Y - thumb.Top;
            // Capture keeps mouse moves arriving after the cursor leaves the card mid-drag.
            Capture = true;
        }
        else
        {
            // A press in the trough pages by one viewport height toward the press.
            ScrollTo(_scrollOffset + (e.Y < thumb.Top ? -_viewportHeight : _viewportHeight));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_draggingThumb) return;
        var track = ScrollTrackRect;
        var travel = track.Height - ScrollThumbRect.Height;
        if (travel > 0)
            ScrollTo((int)((long)(e.Y - _dragGrabOffset - track.Top) * MaxScroll / travel));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_draggingThumb) return;
        _draggingThumb = false;
        Capture = false;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Any click off the scrollbar asks the owner to close the card.
        if (!_mouseDownOnScrollbar)
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void PositionNear(Point anchor)
    {
        _anchor = anchor;
        CardAnimation.MoveTo(this, PopupLayout.PlaceSelf(Handle, LayoutWeight, Size, ScreenMargin));
    }

    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackgroundColor);
        using (var borderPen = new Pen(_pinned ? PinnedBorderColor : BorderColor))
            g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);

        // Sizes are in pixels times Dpi, so text scales with the S()-scaled layout.
        using var titleFont = new Font("Segoe UI", 13 * Dpi, FontStyle.Bold, GraphicsUnit.Pixel);
        using var monoFont = new Font("Segoe UI", 12.5f * Dpi, FontStyle.Bold, GraphicsUnit.Pixel);
        using var detailFont = new Font("Segoe UI", 12 * Dpi, FontStyle.Regular, GraphicsUnit.Pixel);
        using var labelFont = new Font("Segoe UI", 10.5f * Dpi, FontStyle.Regular, GraphicsUnit.Pixel);
        var left = S(Pad);
        var cardWidth = Width - 2 * S(Pad);
        var innerWidth = cardWidth;
        var header = new Rectangle(left, S(10), cardWidth, S(LineHeight + 2));
        TextRenderer.DrawText(g, "Temperatures", titleFont, header, TextColor, BackgroundColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
            TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        var headline = $"{_sensors.Count} sensor{(_sensors.Count == 1 ? "" : "s")}  ·  1 h history";
        TextRenderer.DrawText(g, _pinned ? $"pinned  ·  {headline}" : headline, detailFont, header,
            DimTextColor, BackgroundColor,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
            TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        using (var line = new Pen(TrackColor))
            g.DrawLine(line, left, S(HeaderHeight + 6), left + cardWidth, S(HeaderHeight + 6));

        DrawFooter(g, labelFont, left, cardWidth);

        if (_sensors.Count == 0)
        {
            var msg = new Rectangle(left, S(HeaderHeight + 14), innerWidth, S(LineHeight + 2));
            TextRenderer.DrawText(g, _hasSample ? "No temperature sensors found" : "Reading sensors…",
                detailFont, msg, DimTextColor, BackgroundColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            return;
        }

        if (CanScroll)
        {
            innerWidth -= S(ScrollbarGutter); // values stop short of the scrollbar
            DrawScrollbar(g);
        }

        var viewport = new Rectangle(0, ViewportTop, Width, _viewportHeight);
        var viewportState = g.Save();
        g.SetClip(viewport);
        for (var i = 0; i < _sensors.Count; i++)
        {
            var sensor = _sensors[i];
            var y = ViewportTop - _scrollOffset + i * S(RowHeight);
            // Rows wholly outside the viewport are skipped. Partly visible rows are cut by the
            // clip.
            if (y + S(RowHeight) <= viewport.Top || y >= viewport.Bottom)
                continue;

            var currentText = sensor.Current is { } c ? FormatTemp(c) : "—";
            var currentWidth = TextRenderer.MeasureText(g, currentText, monoFont, Size.Empty,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding).Width;
            // The temperature is measured first, so the name gets the width that remains, less an
            // 8 px gap.
            var currentRect = new Rectangle(left + innerWidth - currentWidth, y, currentWidth, S(LineHeight));
            TextRenderer.DrawText(g, sensor.Name, monoFont,
                new Rectangle(left, y, currentRect.Left - S(8) - left, S(LineHeight)),
                TextColor, BackgroundColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, currentText, monoFont, currentRect,
                sensor.Current is { } cur ? Readable(TempColor(cur)) : DimTextColor,
                BackgroundColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);

            var rangeText = sensor.Average is { } avgVal
                ? $"avg {FormatTemp(avgVal)}  ·  max {FormatTemp(sensor.Maximum ?? avgVal)}" : "no readings";
            var rangeWidth = TextRenderer.MeasureText(g, rangeText, detailFont, Size.Empty,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding).Width;
            var rangeRect = new Rectangle(left, y + S(LineHeight + 2), innerWidth, S(16));
            TextRenderer.DrawText(g, sensor.Detail, detailFont,
                new Rectangle(left, rangeRect.Top, innerWidth - rangeWidth - S(8), rangeRect.Height),
                DimTextColor, BackgroundColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, rangeText, detailFont, rangeRect, DimTextColor, BackgroundColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);

            var graphRect = new Rectangle(left, y + S(GraphTop), innerWidth, S(GraphHeight));
            DrawTempGraph(g, graphRect, sensor, labelFont);
        }
        // Removes the viewport clip set above.
        g.Restore(viewportState);
    }

    // The notice strip beneath the list, joined to it and separated by a rule; the text
    // wraps top-aligned from the rule.
    private void DrawFooter(Graphics g, Font font, int left, int width)
    {
        if (_status == null) return;
        // The rule sits 8 px below the viewport, inside the footer's share of the card height.
        var lineY = ViewportTop + _viewportHeight + S(8);
        using (var pen = new Pen(TrackColor))
            g.DrawLine(pen, left, lineY, left + width, lineY);
        // 6 px below the rule and 8 px above the bottom leave 52 − 6 − 8 = 38 px of text at 96
        // DPI.
        var rect = new Rectangle(left, lineY + S(6), width, S(FooterHeight - 6 - 8));
        const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding |
                                      TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(g, _status, font, rect, Readable(WarmColor), BackgroundColor, flags);
    }

    // Rounded trough with a thumb that brightens while dragged; no arrow buttons.
    private void DrawScrollbar(Graphics g)
    {
        var track = ScrollTrackRect;
        var radius = track.Width / 2f;
        using (var path = IconFactory.RoundedRect(track, radius))
        using (var fill = new SolidBrush(TrackColor))
            g.FillPath(fill, path);
        using var thumbPath = IconFactory.RoundedRect(ScrollThumbRect, radius);
        using var thumbFill = new SolidBrush(_draggingThumb ? TextColor : DimTextColor);
        g.FillPath(thumbFill, thumbPath);
    }

    // On a light card, blend each hue 30% toward black so the text stays readable.
    private Color Readable(Color color)
        => _lightTheme ? Lerp(color, Color.Black, 0.3) : color;

    private static string FormatTemp(float celsius) => $"{celsius:0.0}°C";

    /// <summary>Gradient sampled at <paramref name="celsius"/>: cool up to 45 °C, then warm at 70 °C, then hot from 90 °C.</summary>
    private static Color TempColor(float celsius)
    {
        if (celsius <= 45f)
            return CoolColor;
        if (celsius <= 70f)
            return Lerp(CoolColor, WarmColor, (celsius - 45) / 25);
        if (celsius <= GraphMinTop)
            return Lerp(WarmColor, HotColor, (celsius - 70) / 20);
        return HotColor;
    }

    private void DrawTempGraph(Graphics g, Rectangle rect, TempSensor sensor, Font labelFont)
    {
        // One thin bar per history slot, newest at the right edge; a short history
        // leaves the left part of the graph empty.
        var history = sensor.History;
        var capacity = TemperatureMonitor.HistoryLength;
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.None; // crisp bar edges
        using (var plot = new SolidBrush(Color.FromArgb(_lightTheme ? 90 : 70, TrackColor)))
            g.FillRectangle(plot, rect);

        // Fixed 20 °C at the bottom; the ceiling follows the data, rounded up to the
        // next 10 °C step, with a 90 °C floor so calm sensors aren't blown out past red.
        var ceiling = Math.Max(GraphMinTop, (float)Math.Ceiling((sensor.Maximum.GetValueOrDefault() + 5f) / 10f) * 10f);
        var range = ceiling - GraphMin;
        var barWidth = (float)rect.Width / capacity;
        // Bars keep a gap of at least one device pixel and are always at least 1 px wide.
        var drawWidth = Math.Max(1f, barWidth - Math.Max(1f, S(1f)));
        // Only the newest `capacity` values are drawn.
        var count = Math.Min(history.Count, capacity);
        var firstX = capacity - count; // right-align: newest values sit at the right edge
        for (var i = 0; i < count; i++)
        {
            var value = history[history.Count - count + i];
            if (float.IsNaN(value)) continue; // logging gap: no bar
            var fill = (Math.Clamp(value, GraphMin, ceiling) - GraphMin) / range;
            // A value at or below 20 °C still shows a 1 px bar.
            var barHeight = Math.Max(1f, fill * rect.Height);
            using var bar = new SolidBrush(TempColor(value));
            g.FillRectangle(bar, rect.Left + (firstX + i) * barWidth, rect.Bottom - barHeight, drawWidth, barHeight);
        }

        if (sensor.Average is { } average)
        {
            // Uses the same 20 °C-to-ceiling scale as the bars.
            var avgY = rect.Bottom - (Math.Clamp(average, GraphMin, ceiling) - GraphMin) / range * rect.Height;
            using var avgLine = new Pen(Color.FromArgb(200, TextColor)) { DashStyle = DashStyle.Dash };
            g.DrawLine(avgLine, rect.Left, avgY, rect.Right - 1, avgY);
        }

        // Axis label in the graph's top-left corner, on the plot background.
        g.SmoothingMode = old;
        TextRenderer.DrawText(g, $"{ceiling:0}°", labelFont, new Point(rect.Left + S(3), rect.Top + S(1)),
            DimTextColor, TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
    }
}
