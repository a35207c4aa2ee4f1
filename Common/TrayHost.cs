using System.Drawing.Imaging;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// The tray side that the four programs share: an icon whose hover shows the card, which slides
/// away once the cursor has left both, a left click that pins it, a menu with Exit, and a timer
/// that samples the program's data and hands it to the card.
/// </summary>
internal sealed class TrayHost : IDisposable
{
    private const int IconSlop = 16; // how far the cursor may drift from its last point on the icon
    private static readonly TimeSpan LeaveDelay = TimeSpan.FromMilliseconds(400);

    private readonly NotifyIcon _icon;
    private readonly Form _card;
    private readonly Action<Point> _showNear;
    private readonly Action _hide;
    private readonly Action<bool> _setPinned;
    private readonly Func<bool> _isDraggingScrollbar;
    private readonly Timer _hoverTimer = new() { Interval = 100 };
    private readonly Timer _sampleTimer;
    private Point _iconPoint;
    private DateTime? _leftAt;
    private bool _pinned;

    public TrayHost(string name, Func<int, Icon> createIcon, Form card, Action<Point> showNear, Action hide,
        Action<bool> setPinned, Func<bool> isDraggingScrollbar, Action sample, int sampleInterval)
    {
        _card = card;
        _showNear = showNear;
        _hide = hide;
        _setPinned = setPinned;
        _isDraggingScrollbar = isDraggingScrollbar;
        _icon = new NotifyIcon
        {
            Icon = createIcon(SystemInformation.SmallIconSize.Width),
            Text = name,
            ContextMenuStrip = new ContextMenuStrip(),
        };
        Menu.Items.Add("Exit", null, (_, _) => Exit());
        _icon.MouseMove += (_, _) =>
        {
            _iconPoint = Cursor.Position;
            _showNear(_iconPoint);
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                SetPinned(!_pinned);
            }
        };
        _hoverTimer.Tick += (_, _) => HideOnceLeft();
        _sampleTimer = new Timer { Interval = sampleInterval };
        _sampleTimer.Tick += (_, _) => sample();
        sample();
        _sampleTimer.Start();
        _hoverTimer.Start();
        _icon.Visible = true;
    }

    public ContextMenuStrip Menu => _icon.ContextMenuStrip;

    /// <summary>Pins the card in place, or unpins and hides it.</summary>
    public void SetPinned(bool pinned)
    {
        _pinned = pinned;
        _setPinned(pinned);
        if (pinned)
        {
            _showNear(Cursor.Position);
        }
        else
        {
            _hide();
        }
    }

    /// <summary>Hides and disposes the icon, then ends the program.</summary>
    public void Exit()
    {
        _icon.Visible = false;
        _icon.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Handles <c>--save-icon file.ico</c> and <c>--export file.png</c>; returns true when one
    /// was given and done, and the program should end.
    /// </summary>
    public static bool HandleFlags(string[] args, Action<string> saveIco, Func<Bitmap> renderCard)
    {
        if (ValueOf(args, "--save-icon") is { } icoPath)
        {
            saveIco(icoPath);
            return true;
        }

        if (ValueOf(args, "--export") is { } pngPath)
        {
            using Bitmap card = renderCard();
            card.Save(pngPath, ImageFormat.Png);
            return true;
        }

        return false;
    }

    public void Dispose()
    {
        _hoverTimer.Dispose();
        _sampleTimer.Dispose();
        _icon.Dispose();
    }

    private static string? ValueOf(string[] args, string flag)
    {
        int index = Array.IndexOf(args, flag);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private void HideOnceLeft()
    {
        Point cursor = Cursor.Position;
        bool onIcon = Math.Abs(cursor.X - _iconPoint.X) <= IconSlop && Math.Abs(cursor.Y - _iconPoint.Y) <= IconSlop;
        if (_pinned || !_card.Visible || _isDraggingScrollbar() || onIcon || _card.Bounds.Contains(cursor))
        {
            _leftAt = null;
            return;
        }

        _leftAt ??= DateTime.UtcNow;
        if (DateTime.UtcNow - _leftAt >= LeaveDelay)
        {
            _hide();
        }
    }
}
