/*
 * Tests where the process card lands on screen, how pinning through TrayHost shows and hides it,
 * and that each built program can export its card as a PNG and save its icon. PopupLayout.Place
 * works on a plain rectangle, while PlaceSelf and TrayHost work with a real window handle.
 */
extern alias proc;
using System.Drawing;
using proc::ProcInfoTray;
using Xunit;
using PopupLayout = proc::PopupLayout;

namespace Tests;

public class PopupLayerTests
{
    [Fact]
    public void CardsStandLeftOfTheVisibleCardsOfLowerWeight()
    {
        var area = new Rectangle(0, 0, 1280, 760);
        // With no other cards: 1280 − 8 − 400 = 872 and 760 − 8 − 400 = 352. With widths 400 and
        // 100 listed, each moves the card left by its width plus the margin: 872 − 408 − 108 =
        // 356.
        Assert.Equal(new Point(872, 352), PopupLayout.Place(area, new Size(400, 400), 8, []));
        Assert.Equal(new Point(356, 352), PopupLayout.Place(area, new Size(400, 400), 8, [400, 100]));
    }

    [Fact]
    public void ALoneCardSitsAtTheBottomRightOfItsScreen()
    {
        using var popup = new ProcessPopup();
        Rectangle area = Screen.FromHandle(popup.Handle).WorkingArea;
        Assert.Equal(new Point(area.Right - 8 - popup.Width, area.Bottom - 8 - popup.Height),
            PopupLayout.PlaceSelf(popup.Handle, 3, popup.Size, 8));
        proc::CardAnimation.MoveTo(popup, new Point(10, 20)); // hidden: it jumps
        Assert.Equal(new Point(10, 20), popup.Location);
    }

    [Fact]
    public void AClickPinsTheCardAndUnpinningHidesIt()
    {
        using var popup = new ProcessPopup();
        int samples = 0, hides = 0;
        // The callbacks count samples and hides, and the pinned callback writes back to the
        // popup's Pinned property.
        using var tray = new proc::TrayHost("ProcInfoTray", IconFactory.CreateIcon, popup, popup.ShowNear,
            () => hides++, pinned => popup.Pinned = pinned, () => false, () => samples++, 1000);
        tray.SetPinned(true);
        Assert.True(popup.Pinned && popup.Visible);
        Assert.Equal(1, samples);
        tray.SetPinned(false);
        Assert.False(popup.Pinned);
        Assert.Equal(1, hides);
    }

    [Theory]
    [InlineData("ProcInfoTray.exe")]
    [InlineData("NetInfoTray.exe")]
    [InlineData("WifiInfoTray.exe")]
    [InlineData("TempInfoTray.exe")]
    public void ProgramsExportTheirCardAndSaveTheirIcon(string program)
    {
        string png = Path.GetTempFileName(), ico = Path.GetTempFileName();
        // One k10temp chip reading 54.25 °C, passed to each child process through TRAYTOOLS_HWMON.
        string tree = TempInfoTrayTests.MakeTree(("k10temp", [("Tctl", 54250)]));
        Assert.Equal(0, Pictures.Run(program, $"--export \"{png}\"", tree));
        Assert.Equal(0, Pictures.Run(program, $"--save-icon \"{ico}\"", tree));
        // PNG files begin with 0x89 followed by 'PNG', and ICO files begin with 0, 0, 1, 0.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(png).Take(4));
        Assert.Equal([0, 0, 1, 0], File.ReadAllBytes(ico).Take(4));
        using var card = new Bitmap(png);
        Assert.Equal(400, card.Width);
    }
}
