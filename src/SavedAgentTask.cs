using System.Text.Json.Serialization;

namespace IxvoLin;

/// <summary>
/// One background task, preserved after it finishes so the operator can come back.
/// Each saved task owns a small journal: a living record of what it set out to do and
/// where it stands, so a follow-up has something to stand on after a long gap.
/// </summary>
public sealed class SavedAgentTask
{
    /// <summary>The name of the device the task last ran on.</summary>
    public string? LastDeviceName { get; set; }

    /// <summary>The platform of the device the task last ran on.</summary>
    public string? LastPlatform { get; set; }

    /// <summary>
    /// A new task gets a fresh id here. Deserialization overwrites it with the stored id, so the
    /// accent colour survives a restart.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Title { get; set; } = "";

    public string Summary { get; set; } = "";

    /// <summary>The path of the file the task transferred, if any.</summary>
    public string? TransferredPath { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// The record of what the task set out to do, where it stands and what comes next,
    /// and the things it has produced; <see langword="null"/> when the task has none.
    /// </summary>
    public TaskJournal? Journal { get; set; }

    /// <summary>The task as it stands now, for ordering a list newest activity first.</summary>
    [JsonIgnore]
    public DateTimeOffset ModifiedAt
    {
        get
        {
            // This is the later of the task's own stamp and its journal's stamp, so a journal
            // update alone moves the task up the list.
            return (Journal != null && Journal.UpdatedAt > UpdatedAt) ? Journal.UpdatedAt : UpdatedAt;
        }
    }

    public List<ConversationTurn> History { get; set; } = new();

    /// <summary>
    /// The colour this task is shown in, derived from its id; see <see cref="DravezoAgentPalette"/>.
    /// </summary>
    [JsonIgnore]
    public System.Drawing.Color Accent => DravezoAgentPalette.ColorFor(Id);

    // Brushes for the views that show this task.
    [JsonIgnore]
    public Microsoft.UI.Xaml.Media.Brush AccentBrush => Brush(255);

    /// <summary>
    /// Alpha 28 of 255 is roughly an 11% tint of the accent, and the border at 56 is twice that.
    /// </summary>
    [JsonIgnore]
    public Microsoft.UI.Xaml.Media.Brush TileFillBrush => Brush(28);

    [JsonIgnore]
    public Microsoft.UI.Xaml.Media.Brush TileBorderBrush => Brush(56);

    /// <summary>
    /// Keeps the accent's RGB but replaces its alpha. Each call builds a new brush.
    /// </summary>
    private Microsoft.UI.Xaml.Media.SolidColorBrush Brush(byte alpha)
    {
        var c = Accent;
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(alpha, c.R, c.G, c.B));
    }
}
