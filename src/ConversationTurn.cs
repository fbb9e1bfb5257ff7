namespace IxvoLin;

/// <summary>One turn of a conversation: who spoke ("user" or "assistant") and what was said.</summary>
public sealed class ConversationTurn
{
    public string Role { get; set; } = "";

    public string Text { get; set; } = "";
}
