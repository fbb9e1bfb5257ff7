/*
 * Replays timed key events through a fresh ShortcutTracker and checks the action each event
 * yields, covering talk, dictation, the Ctrl double tap, the Shift lasso and AltGr. It then checks
 * the INPUT record's size and LassoPath's test for a closed loop.
 */
using System.Drawing;
using Xunit;

namespace IxvoLin.Tests;

public class ShortcutTests
{
    /// <summary>
    /// Windows virtual-key codes for left Ctrl, left Alt, right Alt, left Shift and A.
    /// </summary>
    private const int Ctrl = 0xA2, Alt = 0xA4, AltGr = 0xA5, Shift = 0xA0, KeyA = 0x41;

    /// <summary>
    /// Each event is a key, whether it is pressed, and its time in milliseconds from a fixed start.
    /// The result holds one action or null per event.
    /// </summary>
    private static List<ShortcutAction?> Play(params (int Key, bool Down, int Ms)[] events)
    {
        var tracker = new ShortcutTracker();
        var start = new DateTime(2026, 12, 13, 10, 0, 0);
        return events.Select(e => tracker.Key(e.Key, e.Down, start.AddMilliseconds(e.Ms))).ToList();
    }

    [Fact]
    public void HoldingCtrlAltTalksUntilEitherIsReleasedAndAltShiftDictates()
    {
        // The second Alt press at 80 ms is a held key and yields nothing.
        Assert.Equal([null, ShortcutAction.TalkStart, null, ShortcutAction.TalkEnd, null],
            Play((Ctrl, true, 0), (Alt, true, 50), (Alt, true, 80), (Ctrl, false, 900), (Alt, false, 950)));
        Assert.Equal([null, ShortcutAction.DictateStart, ShortcutAction.DictateEnd, null],
            Play((Alt, true, 0), (Shift, true, 30), (Shift, false, 2000), (Alt, false, 2010)));
    }

    [Fact]
    public void CtrlTwiceOpensTheChatOnlyWhenBothTapsAreCleanAndClose()
    {
        // Taps at 0–80 ms and 300–380 ms count as a double tap, but a second press at 600 ms below
        // does not.
        Assert.Equal([null, null, null, ShortcutAction.OpenChat],
            Play((Ctrl, true, 0), (Ctrl, false, 80), (Ctrl, true, 300), (Ctrl, false, 380)));
        // Too slow a second tap, or a key pressed in between (Ctrl+C), is no double tap.
        Assert.DoesNotContain(ShortcutAction.OpenChat, Play((Ctrl, true, 0), (Ctrl, false, 80), (Ctrl, true, 600), (Ctrl, false, 680)));
        Assert.DoesNotContain(ShortcutAction.OpenChat, Play((Ctrl, true, 0), (0x43, true, 20), (Ctrl, false, 80), (Ctrl, true, 200), (Ctrl, false, 260)));
        // A talk that began with Ctrl does not count as a tap.
        Assert.DoesNotContain(ShortcutAction.OpenChat, Play((Ctrl, true, 0), (Alt, true, 10), (Alt, false, 50), (Ctrl, false, 60), (Ctrl, true, 200), (Ctrl, false, 260)));
    }

    [Fact]
    public void TypingCancelsALassoAndAnAltGrCharacterAsksNothing()
    {
        Assert.Equal([ShortcutAction.LassoStart, ShortcutAction.LassoEnd], Play((Shift, true, 0), (Shift, false, 1500)));
        // Shift alone starts a lasso when pressed. Any other key before release cancels it, and
        // the release then yields nothing.
        Assert.Equal([ShortcutAction.LassoStart, ShortcutAction.LassoCancel, null], Play((Shift, true, 0), (KeyA, true, 40), (Shift, false, 100)));
        // Windows sends AltGr as LCtrl+RAlt.
        Assert.Equal([null, ShortcutAction.TalkStart, ShortcutAction.TalkCancel, null, null],
            Play((Ctrl, true, 0), (AltGr, true, 0), (KeyA, true, 10), (AltGr, false, 60), (Ctrl, false, 60)));
    }

    [Fact]
    public void TheInputRecordSendInputTakesHasWindowsSixtyFourBitSize() =>
        Assert.Equal(40, System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.INPUT>());

    [Fact]
    public void OnlyAPathThatGoesRoundAndClosesIsALasso()
    {
        // 40 points at 38 steps per turn go round slightly more than once, ending back over the
        // start.
        var circle = Enumerable.Range(0, 40).Select(i => new Point(
            (int)(500 + 100 * Math.Cos(i * 2 * Math.PI / 38)), (int)(300 + 80 * Math.Sin(i * 2 * Math.PI / 38)))).ToList();
        var lasso = LassoPath.Closed(circle)!.Value;
        // The bounds span x 400–600 and y 220–380, and integer truncation leaves the height
        // between 158 and 160.
        Assert.Equal((400, 220, 200), (lasso.X, lasso.Y, lasso.Width));
        Assert.InRange(lasso.Height, 158, 160);

        var stroke = Enumerable.Range(0, 40).Select(i => new Point(400 + 5 * i, 300 + 2 * i)).ToList();
        // A straight stroke never closes, and the same circle shrunk tenfold is too small, so both
        // give null.
        Assert.Null(LassoPath.Closed(stroke));
        var tiny = circle.Select(p => new Point(500 + (p.X - 500) / 10, 300 + (p.Y - 300) / 10)).ToList();
        Assert.Null(LassoPath.Closed(tiny));
    }
}
