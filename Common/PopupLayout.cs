using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// How the cards of all four programs share the bottom edge of the screen. Each card's window
/// title carries its weight, so a card can find its siblings in other processes: the cards stand
/// side by side along the bottom of the working area, the lowest weight at the right by the tray.
/// </summary>
internal static class PopupLayout
{
    /// <summary>The one card height, at 96 DPI.</summary>
    public const int StandardHeight96 = 400;

    private const string TitlePrefix = "TrayTools card ";
    /// <summary>
    /// Action value for ChangeWindowMessageFilterEx that lets the message through this window's
    /// filter.
    /// </summary>
    private const uint MsgfltAllow = 1;

    /// <summary>Posted to a card when a sibling's geometry changed, so it places itself again.</summary>
    public static readonly int RelayoutMessage = (int)RegisterWindowMessage("TrayTools.PopupRelayout");

    /// <summary>A window title that names the card's weight, e.g. "TrayTools card 3 · ProcInfoTray".</summary>
    public static string Title(int weight, string app) => $"{TitlePrefix}{weight} · {app}";

    /// <summary>Lets the relayout message in from other processes, one of which may run elevated.</summary>
    public static void AllowFromOtherProcesses(nint hwnd) =>
        ChangeWindowMessageFilterEx(hwnd, (uint)RelayoutMessage, MsgfltAllow, 0);

    /// <summary>Asks every other card to place itself again.</summary>
    public static void NotifyOthers(nint hwnd)
    {
        foreach ((nint card, _) in Cards())
        {
            // The caller's own window is in the list too; it never gets its own message.
            if (card != hwnd)
            {
                // Posted, not sent: the loop does not wait for the other cards to place
                // themselves.
                PostMessage(card, (uint)RelayoutMessage, 0, 0);
            }
        }
    }

    /// <summary>
    /// The card's place: at the bottom of its screen's working area, left of the visible cards
    /// of lower weight, <paramref name="margin"/> apart and from the edges.
    /// </summary>
    public static Point PlaceSelf(nint hwnd, int weight, Size size, int margin)
    {
        var lower = new List<int>();
        foreach ((nint card, int cardWeight) in Cards())
        {
            // Hidden cards and cards of equal or higher weight take no room. Only their widths
            // count.
            if (card != hwnd && cardWeight < weight && IsWindowVisible(card) && GetWindowRect(card, out Rect rect))
            {
                lower.Add(rect.Right - rect.Left);
            }
        }

        return Place(Screen.FromHandle(hwnd).WorkingArea, size, margin, lower);
    }

    /// <summary>The placement rule itself, given the widths of the visible cards of lower weight.</summary>
    internal static Point Place(Rectangle workingArea, Size size, int margin, IEnumerable<int> lowerWidths)
    {
        // Example: working area right 1920, margin 8, lower widths 400 and 300: right = 1920 - 8 -
        // 408 - 308 = 1196, so a 400-wide card starts at x 796. With no lower cards the card sits
        // one margin from the right edge.
        int right = workingArea.Right - margin - lowerWidths.Sum(width => width + margin);
        return new Point(right - size.Width, workingArea.Bottom - margin - size.Height);
    }

    /// <summary>Every card window on the desktop, with its weight.</summary>
    private static List<(nint Window, int Weight)> Cards()
    {
        var cards = new List<(nint, int)>();
        // Titles longer than 255 characters come back cut, which still leaves the prefix and
        // weight intact.
        var title = new StringBuilder(256);
        EnumWindows((window, _) =>
        {
            title.Clear();
            GetWindowText(window, title, title.Capacity);
            string text = title.ToString();
            // The weight runs from the prefix to the next space: "TrayTools card 3 · ProcInfoTray"
            // gives "3". With no space after it, or nothing between, the window is not a card.
            int end = text.StartsWith(TitlePrefix, StringComparison.Ordinal) ? text.IndexOf(' ', TitlePrefix.Length) : -1;
            if (end > 0
                && int.TryParse(text.Substring(TitlePrefix.Length, end - TitlePrefix.Length), out int weight))
            {
                cards.Add((window, weight));
            }
            // Returning true keeps EnumWindows going over every top-level window.
            return true;
        }, 0);
        return cards;
    }

    /// <summary>
    /// Field order matches the Win32 RECT that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    private delegate bool EnumWindowsProc(nint window, nint param);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(nint hwnd, uint message, uint action, nint filterStatus);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
}
