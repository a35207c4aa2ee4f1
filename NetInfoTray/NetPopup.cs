using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace NetInfoTray;

/// <summary>
/// Borderless popup that lists Ethernet adapters (connected and disconnected)
/// with link speed, IPv4 addresses and live throughput.
/// It scrolls when the full list is taller than the viewport allows.
/// </summary>
internal sealed class NetPopup : Form
{
    private const int BaseWidth = 400; // design size at 96 DPI

    // Base design geometry, in logical pixels at 96 DPI; scaled by S() at draw/size time.
    private const int Pad = 14;
    private const int HeaderHeight = 30;
    private const int ScreenMargin = 8;

    /// <summary>
    /// This card's weight in PopupLayout: visible cards of lower weight stand to its right.
    /// </summary>
    private const int LayoutWeight = 4;

    // Row geometry: vertical gap between rows, single-line text height and the
    // row height for each adapter state.
    private const int RowGap = 12;
    private const int LineHeight = 18;
    // Throughput graph strip inside a connected row.
    private const int GraphTop = 60;
    private const int GraphHeight = 36;
    private const int ConnectedRowHeight = 108;
    private const int DisconnectedRowHeight = 50;
    private const int EmptyRowHeight = 30;

    private const int ScrollbarWidth = 6; // slim, but reads as a handle
    private const int ScrollbarGutter = 12;
    private const int MinThumbHeight = 24; // base design px ~ 36 real px at 150 % DPI
    private const int WheelStep = 48; // one notch on a 120 delta mouse wheel

    // Lower bound of a graph's scale (64 KiB/s), so idle chatter doesn't fill the plot;
    // the scale label then reads 64 KiB/s.
    private const double MinGraphScale = 65536;

    // Window styles for the popup.
    private const int WsExTopmost = 0x00000008;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    private const int ClsDropShadow = 0x00020000;

    // Text keeps the clip region and transform of the Graphics it is drawn on.
    private const TextFormatFlags TextFlags =
        TextFormatFlags.NoPrefix |
        TextFormatFlags.PreserveGraphicsClipping |
        TextFormatFlags.PreserveGraphicsTranslateTransform;

    // Design colors; ApplyTheme sets them for the light or dark palette.
    private Color BackgroundColor;
    private Color BorderColor;
    private Color TextColor;
    private Color DimTextColor;
    private Color TrackColor;
    private bool _lightTheme;

    // Panel border color while pinned.
    private static readonly Color PinnedBorderColor = Color.FromArgb(64, 156, 255);

    // Throughput colors: blue = download, amber = upload; green = connected status.
    private static readonly Color DownColor = Color.FromArgb(64, 156, 255);
    private static readonly Color UpColor = Color.FromArgb(250, 160, 40);
    private static readonly Color ConnectedColor = Color.FromArgb(40, 190, 70);
    private int _totalAdapters;
    private IReadOnlyList<AdapterInfo> _adapters = Array.Empty<AdapterInfo>();
    private Point _anchor;
    private bool _pinned;
    private int _contentHeight;
    private int _viewportHeight;
    private int _scrollOffset;
    private bool _draggingThumb;
    private int _dragGrabOffset;
    private bool _mouseDownOnScrollbar;

    public event EventHandler? CloseRequested;

    public bool IsDraggingScrollbar => _draggingThumb;

    /// <summary>
    /// Whether the popup is pinned; shown as a blue border and a subtitle prefix.
    /// Not serialized by the designer.
    /// </summary>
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

    public NetPopup()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        // Sibling cards find this one by its title, so it must keep the PopupLayout.Title form.
        Text = PopupLayout.Title(LayoutWeight, "NetInfoTray");
        PopupZOrder.KeepOnTop(this);
        ApplyTheme(IsSystemLightTheme());
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw,
            true);
        UpdateSize();
    }

    /// <summary>
    /// Never steals activation from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // No-activate leaves focus where it was when the card shows; tool window keeps it off
            // the taskbar and out of Alt+Tab.
            p.ExStyle |= WsExNoActivate | WsExToolWindow | WsExTopmost;
            p.ClassStyle |= ClsDropShadow;
            return p;
        }
    }

    /// <summary>
    /// At 144 DPI this is 1.5, so S(400) is 600.
    /// </summary>
    private float Dpi => DeviceDpi / 96f;

    // Scales a 96-DPI design length to the current DPI, rounded.
    private int S(float value) => (int)Math.Round(value * Dpi);

    public void ApplyTheme(bool light)
    {
        _lightTheme = light;
        BackgroundColor = light ? Color.FromArgb(249, 249, 251) : Color.FromArgb(30, 31, 34);
        BorderColor = light ? Color.FromArgb(196, 198, 206) : Color.FromArgb(78, 80, 90);
        TextColor = light ? Color.FromArgb(26, 27, 31) : Color.FromArgb(240, 241, 244);
        DimTextColor = light ? Color.FromArgb(92, 95, 106) : Color.FromArgb(165, 168, 178);
        TrackColor = light ? Color.FromArgb(220, 222, 229) : Color.FromArgb(58, 60, 68);
        BackColor = BackgroundColor;
        Invalidate();
    }

    /// <summary>
    /// Returns true when Windows is set to light theme for the user's apps. Falls back to
    /// dark on any io / security failure so the popup never crashes on theme lookup.
    /// </summary>
    public static bool IsSystemLightTheme()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // SystemUsesLightTheme is read first, and AppsUseLightTheme only when it is absent.
            // With neither value, or no key, the result is dark.
            object? v = key?.GetValue("SystemUsesLightTheme");
            v ??= key?.GetValue("AppsUseLightTheme");
            return v is int i && i != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private void SyncTheme()
    {
        bool light = IsSystemLightTheme();
        // ApplyTheme invalidates, so it runs only on a real change.
        if (light != _lightTheme)
        {
            ApplyTheme(light);
        }
    }

    /// <summary>
    /// Refreshes the adapter list. <paramref name="totalAdapters"/> is the adapter
    /// total shown in the subtitle, "N connected of M".
    /// </summary>
    public void SetAdapters(IReadOnlyList<AdapterInfo> adapters, int totalAdapters)
    {
        _adapters = adapters;
        _totalAdapters = totalAdapters;
        UpdateSize();
        Invalidate();
    }

    /// <summary>
    /// 'new' hides Form.Hide only, so a call through a Form or Control reference skips the
    /// slide-out.
    /// </summary>
    public new void Hide() => CardAnimation.SlideOutAndHide(this, () => base.Hide());

    public void ShowNear(Point anchor)
    {
        CardAnimation.CancelClose(this);
        SyncTheme();
        if (!Visible)
        {
            // A call while the card is already visible keeps the scroll position.
            _scrollOffset = 0;  // reset to top each time the user opens the popup fresh
        }
        _anchor = anchor;
        // Size comes first because the place depends on the card's width and height.
        UpdateSize();
        PositionNear(anchor);
        if (!Visible)
        {
            Show();
            // This runs only after Show because siblings count only visible cards. An earlier
            // notice would leave no gap for this one.
            PopupLayout.NotifyOthers(Handle);
        }
    }

    public Bitmap RenderToBitmap()
    {
        // 24 bpp has no alpha; Draw clears to the background first, so every pixel is set.
        Bitmap bmp = new(Width, Height, PixelFormat.Format24bppRgb);
        using Graphics g = Graphics.FromImage(bmp);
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
        // A hidden card ignores relayout; ShowNear places it again.
        if (m.Msg == PopupLayout.RelayoutMessage && Visible)
        {
            PositionNear(_anchor);
        }
        base.WndProc(ref m);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // IsHandleCreated guards Handle, whose getter would otherwise create the window. Siblings
        // are told so they close the gap this card leaves.
        if (!Visible && IsHandleCreated)
        {
            PopupLayout.NotifyOthers(Handle);
        }
    }

    private static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        (int)Math.Round(a.R + ((b.R - a.R) * t)),
        (int)Math.Round(a.G + ((b.G - a.G) * t)),
        (int)Math.Round(a.B + ((b.B - a.B) * t)));

    private static int RowHeight(AdapterInfo adapter) =>
        !adapter.Connected
            ? DisconnectedRowHeight
            : ConnectedRowHeight;

    private void UpdateSize()
    {
        // Example at 96 DPI: two connected rows and one disconnected give 108 + 108 + 50 - 12 =
        // 254. The gap is taken off in design pixels, before scaling.
        _contentHeight = _adapters.Count == 0 ? S(EmptyRowHeight) : S(_adapters.Sum(a => RowHeight(a)) - RowGap); // one gap less than rows
        int chrome = S(54f); // header above the viewport plus bottom padding, at 96 DPI
        int screenRoom = Screen.FromPoint(_anchor).WorkingArea.Height - 16 - chrome;
        // Every card gets the standard height: at 96 DPI the viewport is 400 - 54 = 346, so the
        // window is 400 tall whatever the list length. Only a short screen shrinks it, and never
        // below one empty row.
        _viewportHeight = Math.Max(S(EmptyRowHeight), Math.Min(S(PopupLayout.StandardHeight96) - chrome, screenRoom));
        // A shorter list or a taller viewport can leave the old offset past the end.
        _scrollOffset = Math.Clamp(_scrollOffset, 0, MaxScroll);
        Size size = new(S(BaseWidth), chrome + _viewportHeight);
        // Without this return, every refresh would move the card and make all siblings relayout.
        if (size == Size)
        {
            return; // unchanged; no resize and no reposition
        }
        Size = size;
        if (Visible)
        {
            // A resize changes the placement; re-place and let the other popups relayout.
            PositionNear(_anchor);
            PopupLayout.NotifyOthers(Handle);
        }
    }

    /// <summary>
    /// Zero when everything fits.
    /// </summary>
    private int MaxScroll => Math.Max(0, _contentHeight - _viewportHeight);
    private bool CanScroll => _contentHeight > _viewportHeight;
    private int ViewportTop => S(Pad + HeaderHeight); // below header + divider, pinned in place
    private Rectangle ScrollTrackRect => new(Width - S(Pad) - S(ScrollbarWidth) + S(4), ViewportTop, S(ScrollbarWidth), _viewportHeight);

    private Rectangle ScrollThumbRect
    {
        get
        {
            Rectangle track = ScrollTrackRect;
            // Thumb length is the visible share of the content. Track 346, viewport 346 and
            // content 692 give 173, never under MinThumbHeight scaled. The long product keeps the
            // multiplication from overflowing int.
            int thumbH = Math.Max(S(MinThumbHeight), (int)((long)track.Height * _viewportHeight / Math.Max(1, _contentHeight)));
            thumbH = Math.Min(thumbH, track.Height);
            int travel = track.Height - thumbH;
            // Offset 0 puts the thumb at the top of the track, and MaxScroll puts it at the bottom
            // of its travel.
            int thumbY = MaxScroll == 0 ? track.Top : track.Top + (int)((long)travel * _scrollOffset / MaxScroll);
            return new Rectangle(track.Left, thumbY, track.Width, thumbH);
        }
    }

    /// <summary>
    /// The hit area runs from 6 px left of the track to the window's right edge, over the
    /// viewport's height only.
    /// </summary>
    private bool IsOnScrollbar(Point p)
    {
        if (!CanScroll)
        {
            return false;
        }
        // Expand clickable area 6px to the left of the slim track.
        return p.X >= ScrollTrackRect.Left - S(6) && p.Y >= ViewportTop && p.Y < ViewportTop + _viewportHeight;
    }

    private void ScrollTo(int offset)
    {
        offset = Math.Clamp(offset, 0, MaxScroll);
        if (offset == _scrollOffset)
        {
            return;
        }
        _scrollOffset = offset;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!CanScroll)
        {
            return;
        }
        // Delta is 120 per notch, so one notch moves 48 design px. A positive delta (wheel away
        // from the user) scrolls up. ScrollTo clamps.
        ScrollTo(_scrollOffset - (e.Delta * S(WheelStep) / 120));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // This is recorded for every button, since OnMouseClick reads it to decide whether to
        // close.
        _mouseDownOnScrollbar = IsOnScrollbar(e.Location);
        if (!_mouseDownOnScrollbar || e.Button != MouseButtons.Left)
        {
            return;
        }
        Rectangle thumb = ScrollThumbRect;
        if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
        {
            _draggingThumb = true;
            _dragGrabOffset = e.Y - thumb.Top;
            Capture = true;
        }
        else
        {
            // A press on the track above or below the thumb pages by one viewport height.
            ScrollTo(_scrollOffset + (e.Y < thumb.Top ? -_viewportHeight : _viewportHeight));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_draggingThumb)
        {
            return;
        }
        Rectangle track = ScrollTrackRect;
        int travel = track.Height - ScrollThumbRect.Height;
        // Travel is zero when the thumb fills the track, and the next line divides by it.
        if (travel <= 0)
        {
            return;
        }
        // This is the inverse of ScrollThumbRect: the thumb top's share of travel times MaxScroll.
        // Dragging past either end is clamped by ScrollTo.
        ScrollTo((int)((long)(e.Y - _dragGrabOffset - track.Top) * MaxScroll / travel));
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

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // A click inside the popup closes it, unless the press was on the
        // scrollbar (drag-to-scroll, not close).
        if (!_mouseDownOnScrollbar)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void PositionNear(Point anchor)
    {
        _anchor = anchor;
        // The place comes from PopupLayout on the card's own screen. The anchor is kept for
        // UpdateSize, which takes the screen height from it.
        CardAnimation.MoveTo(this, PopupLayout.PlaceSelf(Handle, LayoutWeight, Size, ScreenMargin));
    }

    // All dimensions scaled via S() at current DPI. Clip-region viewport scroll.
    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackgroundColor);

        using (Pen stroke = new(_pinned ? PinnedBorderColor : BorderColor))
        {
            g.DrawRectangle(stroke, 0, 0, Width - 1, Height - 1);
        }

        using Font title = new("Segoe UI", 13f * Dpi, FontStyle.Bold, GraphicsUnit.Pixel);
        using Font adapterName = new("Segoe UI", 12.5f * Dpi, FontStyle.Bold, GraphicsUnit.Pixel);
        using Font meta = new("Segoe UI", 12f * Dpi, FontStyle.Regular, GraphicsUnit.Pixel);
        using Font graphLabel = new("Segoe UI", 10.5f * Dpi, FontStyle.Regular, GraphicsUnit.Pixel);

        int contentLeft = S(Pad);
        int contentWidth = Width - 2 * S(Pad);
        int rowWidth = contentWidth; // narrows when the scrollbar gutter claims space

        // Title line, fixed above the scrolling viewport.
        Rectangle headerLine = new(contentLeft, S(10), contentWidth, S(HeaderHeight - 10));
        TextRenderer.DrawText(g, "Network", title, headerLine, TextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        int connected = _adapters.Count(a => a.Connected);
        string subtitle = $"{connected} connected of {_totalAdapters}";
        TextRenderer.DrawText(g, _pinned ? $"pinned  ·  {subtitle}" : subtitle, meta, headerLine, DimTextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);

        // Divider directly under the title line.
        using (Pen divider = new(TrackColor))
        {
            g.DrawLine(divider, contentLeft, S(36), contentLeft + contentWidth, S(36));
        }

        if (_adapters.Count == 0)
        {
            // "No Ethernet adapters found" sits in a fixed line under the divider;
            // don't scroll it.
            Rectangle emptyRect = new(contentLeft, S(44), rowWidth, S(20));
            TextRenderer.DrawText(g, "No Ethernet adapters found", meta, emptyRect, DimTextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }

        // On the light theme, colors are darkened 30% toward black; green (40, 190, 70) becomes
        // (28, 133, 49).
        Color readableConnected = Readable(ConnectedColor);
        Color readableDown = Readable(DownColor);
        Color readableUp = Readable(UpColor);

        if (CanScroll)
        {
            rowWidth -= S(ScrollbarGutter);
            DrawScrollbar(g);
        }

        // Clip the scrollable region so partially-scrolled rows don't bleed onto the
        // divider or past the popup's bottom edge.
        Rectangle viewportClip = new(0, ViewportTop, Width, _viewportHeight);
        GraphicsState saved = g.Save();
        // SetClip replaces the clip; the Restore below puts back the state saved here.
        g.SetClip(viewportClip);

        // Rows start at the viewport top minus the scroll offset. A row 100 px into the content at
        // offset 60 draws 40 px below the viewport top.
        int rowTop = ViewportTop - _scrollOffset; // scrolled-content coordinate space
        foreach (AdapterInfo adapter in _adapters)
        {
            int thisTop = rowTop;
            rowTop += S(RowHeight(adapter));
            // A row that only touches the clip edge counts as outside.
            if (rowTop <= viewportClip.Top || thisTop >= viewportClip.Bottom)
            {
                continue; // row entirely outside the current scroll window
            }

            // Status is measured first so the name can take what is left, less 8 px.
            Size statusSize = TextRenderer.MeasureText(g, adapter.Connected ? "Connected" : "Not connected", meta, System.Drawing.Size.Empty, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            Rectangle statusRect = new(contentLeft + rowWidth - statusSize.Width, thisTop, statusSize.Width, S(LineHeight));
            Rectangle nameRect = new(contentLeft, thisTop, statusRect.Left - S(8) - contentLeft, S(LineHeight));
            TextRenderer.DrawText(g, adapter.Name, adapterName, nameRect, TextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, adapter.Connected ? "Connected" : "Not connected", meta, statusRect, adapter.Connected ? readableConnected : DimTextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);

            // Full-width kind/description line under the name; the negotiated speed sits
            // right-aligned on the same line.
            string speed = NetworkMonitor.FormatLinkSpeed(adapter.SpeedBitsPerSecond);
            // An unknown speed formats as empty, so the description gets the full row width.
            int speedWidth = speed.Length == 0 ? 0 : TextRenderer.MeasureText(g, speed, meta, System.Drawing.Size.Empty, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right).Width;
            Rectangle metaRect = new(contentLeft, thisTop + S(20), rowWidth, S(16));
            TextRenderer.DrawText(g, $"{adapter.Kind}  ·  {adapter.Description}", meta, new Rectangle(metaRect.Left, metaRect.Top, rowWidth - speedWidth - S(8), metaRect.Height), DimTextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (speedWidth > 0)
            {
                TextRenderer.DrawText(g, speed, meta, metaRect, DimTextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            }

            if (adapter.Connected)
            {
                // IPv4 line with the live down/up rates at its right end.
                Rectangle ipv4Rect = new(contentLeft, thisTop + S(38), rowWidth, S(16));
                string upLabel = "↑ " + NetworkMonitor.FormatRate(adapter.Current.Up);
                string downLabel = "↓ " + NetworkMonitor.FormatRate(adapter.Current.Down);
                int upWidth = TextRenderer.MeasureText(g, upLabel, meta, System.Drawing.Size.Empty, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right).Width;
                int downWidth = TextRenderer.MeasureText(g, downLabel, meta, System.Drawing.Size.Empty, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right).Width;
                Rectangle upRect = new(ipv4Rect.Right - upWidth, ipv4Rect.Top, upWidth, ipv4Rect.Height);
                Rectangle downRect = new(upRect.Left - S(12) - downWidth, ipv4Rect.Top, downWidth, ipv4Rect.Height);
                TextRenderer.DrawText(g, upLabel, meta, upRect, readableUp, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
                TextRenderer.DrawText(g, downLabel, meta, downRect, readableDown, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
                Rectangle ipv4TextRect = new(contentLeft, ipv4Rect.Top, downRect.Left - S(8) - contentLeft, ipv4Rect.Height);
                if (adapter.IPv4Addresses.Count > 0)
                {
                    TextRenderer.DrawText(g, "IPv4  " + string.Join(", ", adapter.IPv4Addresses), adapterName, ipv4TextRect, TextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
                else
                {
                    TextRenderer.DrawText(g, "No IPv4 address", meta, ipv4TextRect, DimTextColor, BackgroundColor, TextFlags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }

                Rectangle graphRect = new(contentLeft, thisTop + S(GraphTop), rowWidth, S(GraphHeight));
                DrawThroughputGraph(g, graphRect, adapter.History, graphLabel);
            }
        }

        g.Restore(saved);
    }

    private void DrawScrollbar(Graphics g)
    {
        Rectangle track = ScrollTrackRect;
        // Thin rounded bar.
        using (GraphicsPath trackPath = IconFactory.RoundedRect(track, track.Width / 2f))
        using (SolidBrush trackBrush = new(TrackColor))
        {
            g.FillPath(trackBrush, trackPath);
        }

        Rectangle thumb = ScrollThumbRect;
        using GraphicsPath thumbPath = IconFactory.RoundedRect(thumb, track.Width / 2f);
        using SolidBrush thumbBrush = new(_draggingThumb ? TextColor : DimTextColor);
        g.FillPath(thumbBrush, thumbPath);
    }

    private Color Readable(Color color) => _lightTheme ? Lerp(color, Color.Black, 0.30) : color;

    // Up/down bars against this adapter's own peak: download above the
    // centerline, upload below. Each graph carries its current scale as a
    // label since adapters don't share a scale.
    private void DrawThroughputGraph(
        Graphics g,
        Rectangle rect,
        IReadOnlyList<Throughput> history,
        Font labelFont)
    {
        SmoothingMode oldSmoothing = g.SmoothingMode;
        // Bars are filled without antialiasing to keep hard edges; the old mode is restored before
        // the label.
        g.SmoothingMode = SmoothingMode.None;

        // The track color is made translucent: alpha 90 on light, 70 on dark.
        using (SolidBrush background = new(Color.FromArgb(_lightTheme ? 90 : 70, TrackColor)))
        {
            g.FillRectangle(background, rect);
        }

        float centerY = rect.Top + (rect.Height / 2f);
        float half = (rect.Height / 2f) - 1;  // 1 between zero line and busiest direction's cap
        using (Pen axis = new(TrackColor))
        {
            g.DrawLine(axis, rect.Left, centerY, rect.Right - 1, centerY);
        }

        // The scale is the history's largest rate in either direction, and at least 64 KiB/s. On a
        // 36 px graph, half is 17, so 32 KiB/s draws 8.5 px.
        double scale = MinGraphScale;
        foreach (Throughput t in history)
        {
            scale = Math.Max(scale, Math.Max(t.Down, t.Up));
        }

        // Column width is fixed on 60 columns. A short history is right-aligned, so the newest
        // sample always sits at the right edge.
        float barWidth = (float)rect.Width / NetworkMonitor.HistoryLength;
        float fill = Math.Max(1, barWidth - Math.Max(1, S(1)));  // 1 design px gap between the 60 bar columns
        int count = Math.Min(history.Count, NetworkMonitor.HistoryLength);
        int firstColumn = NetworkMonitor.HistoryLength - count;
        using SolidBrush downBrush = new(DownColor);
        using SolidBrush upBrush = new(UpColor);
        for (int i = 0; i < count; i++)
        {
            // When the history holds more than 60 samples, only the last count are drawn.
            Throughput sample = history[history.Count - count + i];
            float x = rect.Left + ((firstColumn + i) * barWidth);
            float downHeight = (float)(sample.Down / scale * half);
            float upHeight = (float)(sample.Up / scale * half);
            // Bars under half a pixel are not drawn.
            if (downHeight >= 0.5f)
            {
                g.FillRectangle(downBrush, x, centerY - downHeight, fill, downHeight);
            }
            if (upHeight >= 0.5f)
            {
                // Upload starts one pixel below center so the axis line stays visible.
                g.FillRectangle(upBrush, x, centerY + 1, fill, upHeight);
            }
        }

        g.SmoothingMode = oldSmoothing;
        // Drawn last, over the bars.
        TextRenderer.DrawText(g, NetworkMonitor.FormatRate(scale), labelFont, new Point(rect.Left + S(3), rect.Top + S(1)), DimTextColor, TextFlags);
    }
}
