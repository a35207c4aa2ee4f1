/*
 * Whenever the form becomes visible, it is placed in the topmost z-order band through user32's
 * SetWindowPos, with flags that keep its position, size and activation unchanged.
 */
using System.Runtime.InteropServices;

/// <summary>Keeps a card above the taskbar each time it is shown, without taking activation.</summary>
internal static class PopupZOrder
{
    private static readonly nint HwndTopmost = -1;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// Call this once per form, since each call adds another VisibleChanged handler and repeats the
    /// SetWindowPos call on every show.
    /// </summary>
    public static void KeepOnTop(Form form)
    {
        form.VisibleChanged += (_, _) =>
        {
            if (form.Visible)
            {
                SetWindowPos(form.Handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
            }
        };
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);
}
