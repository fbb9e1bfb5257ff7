using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxvoLin.Stubs.Worker;

/// <summary>
/// The language model's and the voice's stand-in: a reply built from the last message of the
/// conversation (what was asked and what was shown), tool calls for requests that need one, and
/// a tone as long as the speech would be.
/// </summary>
internal static class ModelStandIn
{
    public static object Answer(JsonObject body)
    {
        var messages = body["messages"]?.AsArray() ?? new JsonArray();
        var last = messages.LastOrDefault()?.AsObject();
        string role = last?["role"]?.GetValue<string>() ?? "";
        string content = last?["content"]?.GetValue<string>() ?? "";
        if (role == "tool")
        {
            // Denied once, it asks the same again, as a model trying once more would.
            if (content == "The user denied this." && messages.Count(m => m?["content"]?.ToString() == content) == 1
                && messages[messages.Count - 2]?["tool_calls"] is JsonArray { Count: > 0 } calls)
                return Tool("Let me ask once more.", calls[0]!["name"]!.GetValue<string>(), calls[0]!["input"]!.DeepClone().AsObject());
            return Reply($"That's done. {FirstLine(content)}");
        }

        string asked = content.Trim();
        string lower = asked.ToLowerInvariant();
        var screens = body["screens"]?.AsArray() ?? new JsonArray();
        string shown = screens.Count == 0
            ? "no screen"
            : $"{screens.Count} screen{(screens.Count == 1 ? "" : "s")} (" + string.Join(", ", screens.Select(s => $"{s?["width"]}×{s?["height"]}")) + ")";

        if (lower.StartsWith("draw "))
        {
            string words = asked[5..];
            return Reply($"Here's a sketch. [BOARD:{words}]<svg><text x=\"40\" y=\"80\" data-step=\"1\">{words}</text></svg>[/BOARD] [STEP:1] That's {words}.");
        }
        if (lower.StartsWith("model "))
        {
            string words = asked[6..];
            return Reply($"[MODEL:{words}]{{\"parts\": [{{\"id\": \"body\", \"shape\": \"box\", \"size\": [1, 1, 1], \"step\": 1}}]}}[/MODEL] [STEP:1] Here is {words}.");
        }
        if (lower.StartsWith("run "))
            return Tool("Let me run that.", "run_command", new JsonObject { ["command"] = asked[4..], ["description"] = "Run what you asked for" });
        if (Regex.Match(asked, @"^write (.+) to (\S+)$", RegexOptions.IgnoreCase) is { Success: true } write)
            return Tool("I'll write that file.", "write_file", new JsonObject { ["path"] = write.Groups[2].Value, ["content"] = write.Groups[1].Value });
        if (lower.StartsWith("remember "))
            return Tool("I'll remember that.", "remember", new JsonObject { ["fact"] = asked[9..] });
        if (lower.StartsWith("send "))
            return Tool("Sending it.", "send_to_device", new JsonObject { ["path"] = asked[5..] });
        return Reply($"You asked: {asked}. I was shown {shown}.");
    }

    /// <summary>16-bit mono 8 kHz: 60 ms a character at normal speed, a soft tone throughout.</summary>
    public static byte[] Speech(string text, double speed)
    {
        const int rate = 8000;
        int samples = (int)(text.Length * 0.06 / speed * rate);
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(2 * Math.PI * 220 * i / rate) * 3000));
        w.Flush();
        return stream.ToArray();
    }

    private static object Reply(string text) => new { reply = text, tool_calls = Array.Empty<object>() };

    private static object Tool(string text, string name, JsonObject input) =>
        new { reply = text, tool_calls = new[] { new { id = "call_" + Guid.NewGuid().ToString("N")[..8], name, input } } };

    private static string FirstLine(string text) => text.Split('\n')[0].Trim();
}
