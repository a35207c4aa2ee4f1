using System.Drawing.Drawing2D;

namespace WifiInfoTray;

internal sealed class WifiPopup : Form
{
    private const int BaseWidth = 400;
    private const int Pad = 14;
    private const int HeaderHeight = 30;
    private const int ScreenMargin = 8;

    private const int LayoutWeight = 5;

    // Card heights at 100% scale (DPI-scaled via S()).
    private const int RowGap = 12;
    private const int LineHeight = 18;
    private const int GraphTop = 60;
    private const int GraphHeight = 36;
    private const int ConnectedRowHeight = GraphTop + GraphHeight + RowGap; // 108
    private const int DisconnectedRowHeight = 3 * LineHeight + RowGap;      // 66
    private const int EmptyRowHeight = 30;

    private const int ScrollbarWidth = 6;
    private const int ScrollbarGutter = 12;            // width kept clear of card labels
    private const int MinThumbHeight = 24;
    private const int WheelStep = 48;
    /// <summary>
    /// Bars are scaled against at least this value, so a nearly idle link draws short bars instead
    /// of filling the graph. For example, 6,553.6 fills a tenth of a half.
    /// </summary>
    private const double MinGraphScale = 64 * 1024;    // floor: tiny throughput stays readable

    private static readonly Color PinnedBorderColor = Color.FromArgb(64, 156, 255);
    private static readonly Color DownColor = Color.FromArgb(64, 156, 255);      // generic brand blue
    private static readonly Color UpColor = Color.FromArgb(250, 160, 40);        // generic brand orange
    private static readonly Color ConnectedColor = Color.FromArgb(40, 190, 70);  // generic brand green

    private Color BackgroundColor;
    private Color BorderColor;
    private Color TextColor;
    private Color DimTextColor;
    private Color TrackColor;
    private bool _lightTheme;

    private Point _anchor;
    private bool _pinned;

    private int _contentHeight;   // full card content height
    private int _viewportHeight;  // visible content height, capped to the work area
    private int _scrollOffset;

    private bool _draggingThumb;
    private int _dragGrabOffset;
    private bool _mouseDownOnScrollbar;

    public event EventHandler? CloseRequested;

    public bool IsDraggingScrollbar => _draggingThumb;

    private bool CanScroll => _contentHeight > _viewportHeight;

    private int MaxScroll => Math.Max(0, _contentHeight - _viewportHeight);

    /// <summary>
    /// The viewport starts 44 px down at 100% scale and 66 px at 150%.
    /// </summary>
    private int ViewportTop => S(HeaderHeight + 14);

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

    private IReadOnlyList<AdapterInfo> _adapters = Array.Empty<AdapterInfo>();

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE : floating panel that keeps focus elsewhere
            cp.ExStyle |= 0x08000088;
            // CS_DROPSHADOW : native window shadow, rendered off the UI thread by DWM
            cp.ClassStyle |= 0x00020000;
            return cp;
        }
    }

    public WifiPopup()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        // The title also depends on LayoutWeight, which PlaceSelf receives as well.
        Text = PopupLayout.Title(LayoutWeight, "WifiInfoTray"); // PInvoke finds this window by title
        PopupZOrder.KeepOnTop(this); // above the taskbar; never steals focus

        // Track the Windows light/dark setting at all times, not just when open.
        ApplyTheme(IsSystemLightTheme());

        SetStyle(ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint, true);

        // Sizing runs here so the card has its real size before its first ShowNear.
        UpdateSize();
    }

    // DeviceDpi is the "current" one here: populated at CreateHandle and re-read in
    // WM_DPICHANGED. Show() implies CreateHandle, so it's valid whenever S() is called.
    private float Dpi => DeviceDpi / 96f;

    // All layout constants are authored at 96 DPI; every pixel value goes through S().
    private int S(float value) => (int)Math.Round(value * Dpi);

    public void ApplyTheme(bool light)
    {
        _lightTheme = light;
        BackgroundColor = light
            ? Color.FromArgb(249, 249, 251)
            : Color.FromArgb(30, 31, 36);
        BorderColor = light
            ? Color.FromArgb(196, 198, 206)
            : Color.FromArgb(78, 80, 90);
        TextColor = light
            ? Color.FromArgb(26, 27, 31)
            : Color.FromArgb(240, 241, 244);
        DimTextColor = light
            ? Color.FromArgb(92, 95, 106)
            : Color.FromArgb(165, 168, 178);
        TrackColor = light
            ? Color.FromArgb(220, 222, 229)
            : Color.FromArgb(58, 60, 68);

        BackColor = BackgroundColor;
        Invalidate();
    }

    // The card tracks the Windows light/dark app theme (HKCU\...\Themes\Personalize).
    public static bool IsSystemLightTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // SystemUsesLightTheme is used when it is present, even when it is 0.
            // AppsUseLightTheme is read only when it is missing. A missing key or a non-int value
            // counts as dark.
            return (key?.GetValue("SystemUsesLightTheme")
                    ?? key?.GetValue("AppsUseLightTheme")) is int i && i != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException
                                       or IOException)
        {
            // An unreadable registry falls back to the dark theme instead of throwing from the
            // constructor.
            return false;
        }
    }

    private void SyncTheme()
    {
        var light = IsSystemLightTheme();
        // Colors are re-applied only on an actual change, which avoids repainting every time the
        // card opens.
        if (light != _lightTheme)
        {
            ApplyTheme(light);
        }
    }

    public void SetAdapters(IReadOnlyList<AdapterInfo> adapters)
    {
        _adapters = adapters;
        UpdateSize();
        Invalidate();
    }

    public new void Hide()
    {
        // Short fade-out, then park it at the tray (the KeepOnTop hook disappeared with the
        // window, so it has to be re-established on every re-show).
        CardAnimation.SlideOutAndHide(this, base.Hide);
    }

    public void ShowNear(Point anchor)
    {
        CardAnimation.CancelClose(this);
        SyncTheme();
        // Scrolling resets only on a fresh open. Calling ShowNear on a card that is already open
        // keeps its position.
        if (!Visible)
        {
            _scrollOffset = 0;
        }
        // UpdateSize picks the screen from _anchor, so the anchor must be set before it runs.
        _anchor = anchor;
        UpdateSize();
        PositionNear(anchor);

        if (!Visible)
        {
            // Slide out of the tray like a menu, then adjust to the settled geometry.
            Show();
            PopupLayout.NotifyOthers(Handle);   // content may have changed while hidden (IP / link)
        }
        // Already open: UpdateSize/PositionNear handle the resize in place. Notifying siblings
        // here would feed back between the two cards — each reflow asks the other to re-check.
    }

    // Renders the live card to a bitmap (for the --export flag).
    public Bitmap RenderToBitmap()
    {
        // This is a 24-bit bitmap with no alpha. Draw clears it to the background color first, so
        // every pixel is opaque.
        var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        Draw(g);
        return bmp;
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        UpdateSize();   // fixed-width card re-lays out at the new scale
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // So a sibling card in another process can register us with its layout loop.
        PopupLayout.AllowFromOtherProcesses(Handle);
    }

    // A sibling card finished growing/shrinking — re-stack below it if they now touch.
    // The growing one adopts our top (Reflow), so both ends of a change are reconciled.
    protected override void WndProc(ref Message m)
    {
        // A hidden card ignores sibling relayout requests, so it does not move while closed.
        if (m.Msg == PopupLayout.RelayoutMessage && Visible)
        {
            PositionNear(_anchor);
        }
        base.WndProc(ref m);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Closing either card restacks the other into the vacated space.
        if (!Visible && IsHandleCreated)
        {
            PopupLayout.NotifyOthers(Handle);
        }
    }

    /// <summary>
    /// The alpha channel is dropped, so the result is always opaque.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        (int)Math.Round(a.R + (b.R - a.R) * t),
        (int)Math.Round(a.G + (b.G - a.G) * t),
        (int)Math.Round(a.B + (b.B - a.B) * t));

    private static int RowHeight(AdapterInfo adapter)
        => adapter.Connected ? ConnectedRowHeight : DisconnectedRowHeight;

    private void UpdateSize()
    {
        // Rows are stacked with a RowGap after each one, and the last gap is removed. Two
        // connected rows and one disconnected row give 108 + 108 + 66 − 12 = 270 px at 100%. An
        // empty list still reserves one line for the "not found" text.
        _contentHeight = _adapters.Count == 0
            ? S(EmptyRowHeight)
            : S(_adapters.Sum(RowHeight) - RowGap);

        // This is the 44 px above the viewport plus a 10 px bottom margin: 54 px at 100%.
        var header = S(HeaderHeight + 24);
        // No same-edge avoidance up here: the card sits at or above the cursor, which is
        // already outside it — extra breathing room only hid more of the content.
        var available = Screen.FromPoint(_anchor).WorkingArea.Height - 2 * ScreenMargin - header;
        // The viewport is capped by both the standard card height and the screen, but it never
        // drops below one empty row, even on a tiny work area.
        _viewportHeight = Math.Max(S(EmptyRowHeight), Math.Min(S(PopupLayout.StandardHeight96) - header, available));
        // A resize can shorten the content under the current offset; never leave the
        // viewport sitting below the new end of the content.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, MaxScroll);

        var size = new Size(S(BaseWidth), header + _viewportHeight);
        // The card is resized, moved and the siblings notified only on a real size change. Doing
        // it on every sample would set off the cross-card relayout each time.
        if (size != Size)
        {
            Size = size;
            if (Visible)
            {
                // The top edge stays anchored while the height changes, so the card can
                // grow off the bottom of the screen: re-run the adjustment with the new height.
                PositionNear(_anchor);
                PopupLayout.NotifyOthers(Handle);
            }
        }
    }

    // --- Scrolling --------------------------------------------------------

    // The track is a fixed gutter at the right edge (keeps clear of the card labels); the
    // thumb inside it reports the viewport size vs. total content and follows the scroll offset.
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
            // The thumb is proportional to the visible share of the content. A 300 px track with
            // 600 px of content gives a 150 px thumb. The long product avoids int overflow, and
            // the Max(1, …) guards against a zero content height.
            var height = Math.Max(S(MinThumbHeight),
                (int)((long)track.Height * _viewportHeight / Math.Max(1, _contentHeight)));
            // The minimum thumb height must not push the thumb past a short track.
            height = Math.Min(height, track.Height);
            var travel = track.Height - height;
            // With nothing to scroll, the thumb sits at the top and the division by MaxScroll is
            // never reached.
            var top = MaxScroll == 0 ? track.Top : track.Top + (int)((long)travel * _scrollOffset / MaxScroll);
            return new Rectangle(track.Left, top, track.Width, height);
        }
    }

    // A forgiving hit zone: the whole gutter plus a little to either side, while the
    // row above is still clear.
    private bool IsOnScrollbar(Point p) =>
        CanScroll
        && p.X >= ScrollTrackRect.Left - S(6)
        && p.Y >= ViewportTop
        && p.Y < ViewportTop + _viewportHeight;

    private void ScrollTo(int offset)
    {
        offset = Math.Clamp(offset, 0, MaxScroll);
        // A clamped offset that equals the current one causes no repaint.
        if (offset == _scrollOffset) return;
        _scrollOffset = offset;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (CanScroll)
        {
            // One wheel notch (Delta 120) moves 48 px at 100% or 72 px at 150%. A positive Delta
            // scrolls toward the top.
            ScrollTo(_scrollOffset - e.Delta * S(WheelStep) / 120);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // This is recorded for every button, because OnMouseClick uses it to tell a scrollbar
        // click from a background click.
        _mouseDownOnScrollbar = IsOnScrollbar(e.Location);
        if (!_mouseDownOnScrollbar || e.Button != MouseButtons.Left)
        {
            return;
        }

        var thumb = ScrollThumbRect;
        if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
        {
            _draggingThumb = true;
            _dragGrabOffset = e.Y - thumb.Top; // keep the grab point under the cursor
            // Capture keeps mouse moves arriving while the drag leaves the card, until the button
            // is released.
            Capture = true;
        }
        else
        {
            // Clicking the track above or below the thumb moves the content by one full viewport
            // height.
            ScrollTo(_scrollOffset + (e.Y < thumb.Top ? -_viewportHeight : _viewportHeight)); // page up / down
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_draggingThumb)
        {
            return;
        }
        var track = ScrollTrackRect;
        var travel = track.Height - ScrollThumbRect.Height;
        if (travel > 0)
        {
            // The thumb's top position maps linearly to the offset. With 150 px of travel and a
            // MaxScroll of 300, moving 50 px gives an offset of 100. ScrollTo clamps a drag past
            // either end.
            ScrollTo((int)((long)(e.Y - _dragGrabOffset - track.Top) * MaxScroll / travel));
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_draggingThumb)
        {
            _draggingThumb = false;
            Capture = false;
        }
    }

    // A plain click on the card's empty background closes it, same as the tray icon's second
    // click — but a click meant for the scrollbar must not.
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Any mouse button counts, as long as the press did not start on the scrollbar.
        if (!_mouseDownOnScrollbar)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    // --- Positioning ------------------------------------------------------

    private void PositionNear(Point anchor)
    {
        _anchor = anchor;
        // The anchor is stored so that later resizes and sibling relayout messages place the card
        // against the same point.
        CardAnimation.MoveTo(this, PopupLayout.PlaceSelf(Handle, LayoutWeight, Size, ScreenMargin));
    }

    // --- Painting (fully custom, no designer-generated controls) ----------

    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackgroundColor);
        using (var borderPen = new Pen(_pinned ? PinnedBorderColor : BorderColor))
        {
            g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
        }

        // Font sizes are in pixels and multiplied by Dpi, so text scales together with the S()
        // layout.
        using var titleFont = new Font("Segoe UI", 13f * Dpi, FontStyle.Bold, GraphicsUnit.Pixel);
        using var nameFont = new Font("Segoe UI", 12.5f * Dpi, FontStyle.Bold, GraphicsUnit.Pixel);
        using var statusFont = new Font("Segoe UI", 12f * Dpi, FontStyle.Regular, GraphicsUnit.Pixel);
        using var speedFont = new Font("Segoe UI", 10.5f * Dpi, FontStyle.Regular, GraphicsUnit.Pixel);

        var pad = S(Pad);
        var innerWidth = Width - 2 * pad;
        var contentWidth = innerWidth; // text width of rows, minus space for scrollbar

        // Left-align the title and right-align the count against the same horizontal bounds.
        var headerRect = new Rectangle(pad, S(10), innerWidth, S(20));
        TextRenderer.DrawText(
            g,
            "Wi-Fi",
            titleFont,
            headerRect,
            TextColor,
            BackgroundColor,
            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var connectedCount = _adapters.Count(a => a.Connected);
        var countDetail = $"{connectedCount} of {_adapters.Count} connected";
        TextRenderer.DrawText(
            g,
            _pinned ? "pinned  ·  " + countDetail : countDetail,
            statusFont,
            headerRect,
            DimTextColor,
            BackgroundColor,
            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);

        using (var dividerPen = new Pen(TrackColor))
        {
            g.DrawLine(dividerPen, pad, S(36), pad + innerWidth, S(36));
        }

        if (_adapters.Count == 0)
        {
            var emptyRect = new Rectangle(pad, S(44), contentWidth, S(EmptyRowHeight - 10));
            TextRenderer.DrawText(
                g,
                "No Wi-Fi adapters found",
                statusFont,
                emptyRect,
                DimTextColor,
                BackgroundColor,
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // This return comes before g.Save(), so no saved graphics state is left unrestored.
            return;
        }

        var connectedReadable = Readable(ConnectedColor);
        var downReadable = Readable(DownColor);
        var upReadable = Readable(UpColor);

        // The rows lose width only when the scrollbar is actually drawn. Otherwise they use the
        // full inner width.
        if (CanScroll)
        {
            contentWidth -= S(ScrollbarGutter);
            DrawScrollbar(g);
        }

        // The rows are drawn at their real Y positions inside a clipped viewport.
        // The row rectangles below are computed exactly as the unscrolled card would
        // have laid them out; the scroll offset only moves where they appear.
        var viewport = new Rectangle(0, ViewportTop, Width, _viewportHeight);
        // The clip is restored at the end, so nothing drawn after the rows inherits the viewport
        // clip.
        var saved = g.Save();
        g.SetClip(viewport);
        var rowTop = ViewportTop - _scrollOffset;
        foreach (var adapter in _adapters)
        {
            var cardTop = rowTop;
            rowTop += S(RowHeight(adapter));
            // Only rows entirely outside the viewport are skipped. Rows that are partly visible
            // are drawn and the clip cuts them off.
            if (rowTop <= viewport.Top || cardTop >= viewport.Bottom)
            {
                continue; // entirely scrolled out of the viewport
            }

            var statusText = adapter.Connected ? "Connected" : "Not connected";
            var statusWidth = TextRenderer
                .MeasureText(g, statusText, statusFont, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix)
                .Width;
            // The name gets whatever width the measured status text leaves, less an 8 px gap, and
            // is ellipsized to fit.
            var nameRect = new Rectangle(pad, cardTop, contentWidth - statusWidth - S(8), S(LineHeight));
            var statusRect = new Rectangle(pad + contentWidth - statusWidth, cardTop, statusWidth, S(LineHeight));

            // Name on the left, connection status on the right, both kept inside the card's width.
            TextRenderer.DrawText(
                g,
                adapter.Name,
                nameFont,
                nameRect,
                TextColor,
                BackgroundColor,
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            TextRenderer.DrawText(
                g,
                statusText,
                statusFont,
                statusRect,
                adapter.Connected ? connectedReadable : DimTextColor,
                BackgroundColor,
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);

            // Link speed flush-right beside the description, which keeps the left.
            var speed = NetworkMonitor.FormatLinkSpeed(adapter.SpeedBitsPerSecond);
            // An empty speed string reserves no width, so the description can use the whole line.
            var speedWidth = speed.Length == 0
                ? 0
                : TextRenderer.MeasureText(g, speed, speedFont,  Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix).Width;
            var detailRect = new Rectangle(pad, cardTop + S(LineHeight + 2), contentWidth, S(LineHeight - 2));
            TextRenderer.DrawText(
                g,
                adapter.Description,
                speedFont,
                new Rectangle(detailRect.Left, detailRect.Top, contentWidth - speedWidth - S(8), detailRect.Height),
                DimTextColor,
                BackgroundColor,
                TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (speedWidth > 0)
            {
                TextRenderer.DrawText(
                    g,
                    speed,
                    speedFont,
                    detailRect,
                    DimTextColor,
                    BackgroundColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            }

            if (adapter.Connected)
            {
                var rates = new Rectangle(pad, cardTop + S(2 * LineHeight + 2), contentWidth, S(LineHeight - 2));

                var upText = "↑ " + NetworkMonitor.FormatRate(adapter.Current.Up);
                var downText = "↓ " + NetworkMonitor.FormatRate(adapter.Current.Down);
                var upWidth = TextRenderer
                    .MeasureText(g, upText, speedFont, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix)
                    .Width;
                var downWidth = TextRenderer
                    .MeasureText(g, downText, speedFont, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix)
                    .Width;

                var upRect = new Rectangle(rates.Right - upWidth, rates.Top, upWidth, rates.Height);
                // The download rate sits to the left of the upload rate with a 12 px gap. The IP
                // text gets the space left of both.
                var downRect = new Rectangle(upRect.Left - S(12) - downWidth, rates.Top, downWidth, rates.Height);

                TextRenderer.DrawText(
                    g,
                    upText,
                    speedFont,
                    upRect,
                    upReadable,
                    BackgroundColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);

                TextRenderer.DrawText(
                    g,
                    downText,
                    speedFont,
                    downRect,
                    downReadable,
                    BackgroundColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);

                var ipTextRect = new Rectangle(pad, rates.Top, downRect.Left - S(8) - pad, rates.Height);
                if (adapter.IPv4Addresses.Count > 0)
                {
                    TextRenderer.DrawText(
                        g,
                        "IPv4  " + string.Join(", ", adapter.IPv4Addresses),
                        nameFont,
                        ipTextRect,
                        TextColor,
                        BackgroundColor,
                        TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
                else
                {
                    TextRenderer.DrawText(
                        g,
                        "No IPv4 address",
                        statusFont,
                        ipTextRect,
                        DimTextColor,
                        BackgroundColor,
                        TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }

                var graphRect = new Rectangle(pad, cardTop + S(GraphTop), contentWidth, S(GraphHeight));
                DrawThroughputGraph(g, graphRect, adapter.History, speedFont);
            }
        }
        g.Restore(saved);
    }

    private void DrawScrollbar(Graphics g)
    {
        var track = ScrollTrackRect;
        var radius = track.Width / 2f;

        using (var trackPath = IconFactory.RoundedRect(track, radius))
        using (var trackBrush = new SolidBrush(TrackColor))
        {
            g.FillPath(trackBrush, trackPath);
        }

        var thumb = ScrollThumbRect;
        using var thumbPath = IconFactory.RoundedRect(thumb, radius);
        using var thumbBrush = new SolidBrush(_draggingThumb ? TextColor : DimTextColor);
        g.FillPath(thumbBrush, thumbPath);
    }

    // Throughput bars are data marks, not UI, but at full saturation (esp. UpColor orange)
    // they clash against the light card. Pull them toward black under the light theme so
    // they stay readable; the dark theme keeps the original punchy colors.
    private Color Readable(Color color)
    {
        return _lightTheme
            ? Lerp(color, Color.Black, 0.30)
            : color;
    }

    private void DrawThroughputGraph(
        Graphics g,
        Rectangle rect,
        IReadOnlyList<Throughput> history,
        Font labelFont)
    {
        var previousSmoothing = g.SmoothingMode;
        // Smoothing is turned off here for hard bar edges and restored after the loop, so the
        // label and later drawing keep the caller's mode.
        g.SmoothingMode = SmoothingMode.None;
        // The track fill is more opaque on the light theme than on the dark one.
        using (var trackBrush = new SolidBrush(Color.FromArgb(_lightTheme ? 90 : 70, TrackColor)))
        {
            g.FillRectangle(trackBrush, rect);
        }

        // Mirrored bar chart on a shared timeline: download grows up from the center line,
        // upload grows down. Sides scale independently so a lopsided link still reads well.
        // Fixed 60-second window, so every adapter's plot lines up on the same time axis and
        // stays level while its value holds steady.
        var midY = rect.Top + rect.Height / 2f;
        // One pixel is held back so the tallest bar stays inside its half. Upload bars also start
        // one pixel below the center line, so they never cover it.
        var halfHeight = rect.Height / 2f - 1f;

        using (var centerPen = new Pen(TrackColor))
        {
            g.DrawLine(centerPen, rect.Left, midY, rect.Right - 1, midY);
        }

        // Both directions share the largest value in the window, floored at MinGraphScale, as
        // their full-height mark.
        var scale = MinGraphScale;
        foreach (var point in history)
        {
            scale = Math.Max(scale, Math.Max(point.Down, point.Up));
        }

        // Each history slot gets an equal share of the width, and bars leave at least a 1 px gap
        // between them.
        var pitch = rect.Width / (float)NetworkMonitor.HistoryLength;
        var barWidth = Math.Max(1f, pitch - Math.Max(1f, S(1f)));
        // The newest point is drawn at the right edge. A short history leaves empty slots on the
        // left, and a long one shows only its latest HistoryLength points.
        var count = Math.Min(history.Count, NetworkMonitor.HistoryLength);
        var leftGap = NetworkMonitor.HistoryLength - count;
        using var downBrush = new SolidBrush(DownColor);
        using var upBrush = new SolidBrush(UpColor);
        // Each bar is its own rectangle so each edge is pixel-snapped the same way; smoothing
        // off here gives the same hard bars regardless of how the run rounds to integers.
        for (var index = 0; index < count; index++)
        {
            var point = history[history.Count - count + index];
            var x = rect.Left + (leftGap + index) * pitch;
            var downHeight = (float)(point.Down / scale * halfHeight);
            var upHeight = (float)(point.Up / scale * halfHeight);
            // Bars shorter than half a pixel are not drawn at all.
            if (downHeight >= 0.5f)
            {
                g.FillRectangle(downBrush, x, midY - downHeight, barWidth, downHeight);
            }

            if (upHeight >= 0.5f)
            {
                g.FillRectangle(upBrush, x, midY + 1, barWidth, upHeight);
            }
        }
        g.SmoothingMode = previousSmoothing;

        // The label shows the full-height value of each half, which is the scale the bars were
        // drawn against.
        TextRenderer.DrawText(
            g,
            NetworkMonitor.FormatRate(scale),
            labelFont,
            new Point(rect.Left + S(3), rect.Top + S(1)),
            DimTextColor,
            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPrefix);
    }
}
