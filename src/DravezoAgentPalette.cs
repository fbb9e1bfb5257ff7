namespace IxvoLin;

/// <summary>
/// Accent colours for agent tasks.
///
/// Picked deterministically off the task's id, so a task keeps the colour it was started
/// under without this needing to be a persisted index.
/// </summary>
public static class DravezoAgentPalette
{
    /// <summary>
    /// The order and count of this table decide every task's colour. Reordering, adding or removing
    /// entries recolours existing tasks, since no index is stored.
    /// </summary>
    private static readonly System.Drawing.Color[] Colors =
    {
        System.Drawing.Color.FromArgb(0x5C, 0x8C, 0xFF),
        System.Drawing.Color.FromArgb(0x99, 0x6B, 0xFA),
        System.Drawing.Color.FromArgb(0xFA, 0x70, 0xA8),
        System.Drawing.Color.FromArgb(0xFF, 0x94, 0x47),
        System.Drawing.Color.FromArgb(0x29, 0xCC, 0xB3),
        System.Drawing.Color.FromArgb(0x5C, 0xC7, 0x75),
        System.Drawing.Color.FromArgb(0xFA, 0xB8, 0x42),
        System.Drawing.Color.FromArgb(0x6B, 0xAD, 0xFA),
        System.Drawing.Color.FromArgb(0xF5, 0x6B, 0x6B),
        System.Drawing.Color.FromArgb(0x85, 0x8A, 0xFA),
        System.Drawing.Color.FromArgb(0x47, 0xD1, 0x8F),
        System.Drawing.Color.FromArgb(0xE6, 0x75, 0xE6),
    };

    public static System.Drawing.Color ColorFor(Guid taskId)
    {
        var bytes = taskId.ToByteArray();
        // Each byte is 0 to 255, so the sum lies between 0 and 255 × 60 = 15300. It never
        // overflows or goes negative, and the modulo is always a valid index.
        int hash = bytes[0] * 7 + bytes[5] * 13 + bytes[10] * 17 + bytes[15] * 23;
        // For example, bytes 1, 2, 3 and 4 give 7 + 26 + 51 + 92 = 176, and 176 % 12 = 8, the
        // ninth colour.
        return Colors[hash % Colors.Length];
    }
}
