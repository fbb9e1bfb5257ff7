using System.Drawing;

namespace IxvoLin;

/// <summary>What a held or tapped shortcut asks for (DravezoShortcuts lists them for the user).</summary>
internal enum ShortcutAction
{
    TalkStart,
    TalkEnd,
    TalkCancel,
    DictateStart,
    DictateEnd,
    LassoStart,
    LassoEnd,
    LassoCancel,
    OpenChat,
}

/// <summary>
/// Turns the keyboard's presses and releases into the shortcuts: hold Ctrl+Alt to talk, hold
/// Alt+Shift to dictate, hold Shift alone to draw a lasso, and tap Ctrl twice for the chat.
/// </summary>
internal sealed class ShortcutTracker
{
    /// <summary>The most time between the first tap's release and the second tap's press.</summary>
    public static readonly TimeSpan DoubleTapGap = TimeSpan.FromMilliseconds(400);

    private enum Hold { None, Talk, Dictate, Lasso }

    private bool _ctrl, _alt, _shift;
    private Hold _hold;
    // A Ctrl press with nothing else pressed while it was down is a tap.
    private bool _ctrlClean;
    private bool _secondTap;
    private DateTime _lastTapUp = DateTime.MinValue;

    /// <summary>One key event; returns what it starts or ends, if anything.</summary>
    public ShortcutAction? Key(int virtualKey, bool down, DateTime at)
    {
        switch (virtualKey)
        {
            case 0x11 or 0xA2 or 0xA3: return Modifier(ref _ctrl, down, at, isCtrl: true);
            case 0x12 or 0xA4 or 0xA5: return Modifier(ref _alt, down, at, isCtrl: false);
            case 0x10 or 0xA0 or 0xA1: return Modifier(ref _shift, down, at, isCtrl: false);
        }
        if (!down) return null;
        // Any other key spoils a Ctrl tap and means Shift is for typing, not a lasso, and
        // Ctrl+Alt is AltGr typing a character, not a talk.
        _ctrlClean = false;
        _secondTap = false;
        _lastTapUp = DateTime.MinValue;
        if (_hold is Hold.Lasso or Hold.Talk)
        {
            var cancelled = _hold == Hold.Lasso ? ShortcutAction.LassoCancel : ShortcutAction.TalkCancel;
            _hold = Hold.None;
            return cancelled;
        }
        return null;
    }

    private ShortcutAction? Modifier(ref bool held, bool down, DateTime at, bool isCtrl)
    {
        // Auto-repeat of a held key changes nothing.
        if (held == down) return null;
        held = down;

        if (isCtrl && down)
        {
            _secondTap = !_alt && !_shift && at - _lastTapUp <= DoubleTapGap;
            _ctrlClean = !_alt && !_shift;
        }
        else if (!isCtrl)
        {
            _ctrlClean = false;
            _secondTap = false;
        }

        var ended = _hold switch
        {
            Hold.Talk when !_ctrl || !_alt => ShortcutAction.TalkEnd,
            Hold.Dictate when !_alt || !_shift => ShortcutAction.DictateEnd,
            Hold.Lasso when !_shift || _ctrl || _alt => _shift ? ShortcutAction.LassoCancel : ShortcutAction.LassoEnd,
            _ => (ShortcutAction?)null,
        };
        if (ended is not null)
        {
            _hold = Hold.None;
            return ended;
        }

        if (isCtrl && !down && _ctrlClean && _hold == Hold.None)
        {
            _ctrlClean = false;
            if (_secondTap)
            {
                _secondTap = false;
                _lastTapUp = DateTime.MinValue;
                return ShortcutAction.OpenChat;
            }
            _lastTapUp = at;
            return null;
        }

        if (_hold != Hold.None || !down) return null;
        if (_ctrl && _alt && !_shift) { _hold = Hold.Talk; return ShortcutAction.TalkStart; }
        if (_alt && _shift && !_ctrl) { _hold = Hold.Dictate; return ShortcutAction.DictateStart; }
        if (_shift && !_ctrl && !_alt) { _hold = Hold.Lasso; return ShortcutAction.LassoStart; }
        return null;
    }
}

/// <summary>A lasso drawn with the cursor: it counts when the path comes back round to where it began.</summary>
internal static class LassoPath
{
    /// <summary>The smallest lasso, in pixels each way.</summary>
    public const int MinimumSize = 40;

    /// <summary>
    /// The bounds of a path that closes on itself (its end within a quarter of its size of its
    /// start, having gone round) and is big enough to mean an area; null for a stroke or a scribble.
    /// </summary>
    public static Rectangle? Closed(IReadOnlyList<Point> path)
    {
        if (path.Count < 8) return null;
        int left = path.Min(p => p.X), top = path.Min(p => p.Y), right = path.Max(p => p.X), bottom = path.Max(p => p.Y);
        int width = right - left, height = bottom - top;
        if (width < MinimumSize || height < MinimumSize) return null;
        double gap = Distance(path[0], path[^1]);
        double travelled = 0;
        for (int i = 1; i < path.Count; i++) travelled += Distance(path[i - 1], path[i]);
        bool wentRound = travelled >= 1.5 * (width + height);
        return wentRound && gap <= Math.Max(width, height) / 4.0 ? Rectangle.FromLTRB(left, top, right, bottom) : null;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (double)(a.X - b.X) + (a.Y - b.Y) * (double)(a.Y - b.Y));
}
