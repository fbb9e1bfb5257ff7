/*
 * Holds a fixed, read-only table of keyboard shortcuts, each pairing keys with a title,
 * description and divider flag.
 */
using System.Collections.Generic;

namespace IxvoLin;

public static class DravezoShortcuts
{
    /// <summary>
    /// Built once; of the four entries, only the first sets ShowsDivider to false.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcut> All { get; } =
    [
        new KeyboardShortcut("Ctrl+Alt", "Talk to Evronix", "Hold anywhere and speak. Release when you're done.", false),
        new KeyboardShortcut("Alt+Shift", "Dictate into a field", "Types what you say into the focused text field instead of answering.", true),
        new KeyboardShortcut("Shift", "Focus on part of the screen", "Hold and draw a circle. The next question looks only at what you circled.", true),
        new KeyboardShortcut("Ctrl ×2", "Type to Evronix", "Opens a text field so you can ask without speaking.", true),
    ];
}

/// <summary>
/// As a positional record, shortcuts with equal fields compare equal.
/// </summary>
public sealed record KeyboardShortcut(string Keys, string Title, string Detail, bool ShowsDivider);
