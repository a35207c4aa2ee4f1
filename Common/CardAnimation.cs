using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Moves the cards: a visible card glides to its new place, a hidden one jumps there, and a
/// closing card slides toward the screen's bottom edge before it hides.
/// </summary>
internal static class CardAnimation
{
    private const int FrameInterval = 15;
    private const int FrameCount = 10;

    private static readonly Dictionary<Form, Timer> Running = [];
    private static readonly HashSet<Form> Closing = [];

    public static void MoveTo(Form form, Point target)
    {
        if (Closing.Contains(form))
        {
            return; // a leaving card is not placed again
        }

        if (!form.Visible)
        {
            Stop(form);
            form.Location = target;
            return;
        }

        Animate(form, target, null);
    }

    public static void SlideOutAndHide(Form form, Action hide)
    {
        if (!form.Visible || !Closing.Add(form))
        {
            return;
        }

        Animate(form, new Point(form.Left, Screen.FromControl(form).WorkingArea.Bottom), () =>
        {
            Closing.Remove(form);
            hide();
        });
    }

    /// <summary>Stops a slide-out still running for the card.</summary>
    public static void CancelClose(Form form)
    {
        if (Closing.Remove(form))
        {
            Stop(form);
        }
    }

    private static void Animate(Form form, Point target, Action? done)
    {
        Stop(form);
        Point start = form.Location;
        int frame = 0;
        var timer = new Timer { Interval = FrameInterval };
        timer.Tick += (_, _) =>
        {
            double eased = 1 - Math.Pow(1 - (double)++frame / FrameCount, 3);
            form.Location = new Point(
                start.X + (int)Math.Round((target.X - start.X) * eased),
                start.Y + (int)Math.Round((target.Y - start.Y) * eased));
            if (frame == FrameCount)
            {
                Stop(form);
                done?.Invoke();
            }
        };
        Running[form] = timer;
        timer.Start();
    }

    private static void Stop(Form form)
    {
        if (Running.TryGetValue(form, out Timer? timer))
        {
            Running.Remove(form);
            timer.Dispose();
        }
    }
}
