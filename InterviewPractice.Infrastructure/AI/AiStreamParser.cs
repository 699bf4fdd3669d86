using System.Text;
using System.Text.Json;
using InterviewPractice.Core.Exceptions;

namespace InterviewPractice.Infrastructure.AI;

/// <summary>
/// Pulls incremental text out of OpenAI-compatible and Anthropic server-sent
/// event streams. Parsing is strict about each provider's event shape so a
/// malformed delta can never leak raw protocol text into the answer.
/// </summary>
public static class AiStreamParser
{
    /// <summary>
    /// Extracts the text deltas from a complete set of server-sent event lines
    /// captured from one of the two response shapes. Lines that are not data
    /// events - comments, event names, blank separators - and non-text events
    /// are ignored; an error event stops extraction with the provider's message.
    /// </summary>
    public static IReadOnlyList<string> ReadDeltas(IEnumerable<string> lines, bool anthropic)
    {
        var deltas = new List<string>();
        foreach (var line in lines)
        {
            if (!TryReadData(line, out var data)) continue;
            // [DONE] ends extraction, and any data lines after it are ignored.
            if (data == "[DONE]") break;
            var delta = anthropic ? ReadAnthropicDelta(data) : ReadOpenAiDelta(data);
            if (!string.IsNullOrEmpty(delta)) deltas.Add(delta);
        }

        return deltas;
    }

    public static bool TryReadData(string? line, out string data)
    {
        data = "";
        if (string.IsNullOrWhiteSpace(line)) return false;
        var value = line.Trim();
        // SSE comment lines (leading ':') and event-name lines are skipped. The prefix checks
        // ignore letter case.
        if (value.StartsWith(':') || value.StartsWith("event:", StringComparison.OrdinalIgnoreCase)) return false;
        if (!value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return false;
        // "data: {\"a\":1}" yields {"a":1}. A bare "data:" returns false, so it never reaches JSON
        // parsing.
        data = value[5..].Trim();
        return data.Length > 0;
    }

    public static string? ReadOpenAiDelta(string data)
    {
        using var document = Parse(data);
        if (document is null) return null;
        var root = document.RootElement;
        // Errors are checked before content, so an error event throws instead of quietly yielding
        // no text.
        ThrowIfError(root);
        if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0)
        {
            // Only the first choice is read; any other choices are ignored.
            var choice = choices[0];
            if (choice.TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var content))
                return Text(content);
            // Non-streaming-shaped providers parsed through the same path answer with message content.
            if (choice.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var full))
                return Text(full);
        }

        return null;
    }

    public static string? ReadAnthropicDelta(string data)
    {
        using var document = Parse(data);
        if (document is null) return null;
        var root = document.RootElement;
        ThrowIfError(root);
        // Only content_block_delta events with delta.text carry text. Every other event type
        // returns null, and ReadDeltas then skips it.
        if (!root.TryGetProperty("type", out var type)) return null;
        return type.GetString() == "content_block_delta" && root.TryGetProperty("delta", out var delta)
               && delta.TryGetProperty("text", out var text)
            ? text.GetString()
            : null;
    }

    private static JsonDocument? Parse(string data)
    {
        try
        {
            return JsonDocument.Parse(data);
        }
        catch (JsonException)
        {
            // A truncated or non-JSON event is skipped; it cannot carry answer text.
            return null;
        }
    }

    private static void ThrowIfError(JsonElement root)
    {
        // Two error shapes are recognised: an event typed "error" with an error property, and any
        // object-valued error property. A non-blank string message is passed through; otherwise
        // the generic text is used.
        if (root.TryGetProperty("type", out var type) && type.GetString() == "error"
            && root.TryGetProperty("error", out var error))
            throw new InterviewPracticeException(ErrorMessage(error) ?? "The AI service stopped the answer.");
        if (root.TryGetProperty("error", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
            throw new InterviewPracticeException(ErrorMessage(wrapped) ?? "The AI service stopped the answer.");
    }

    private static string? ErrorMessage(JsonElement error)
    {
        if (error.TryGetProperty("message", out var message)
            && message.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(message.GetString()))
        {
            return message.GetString()!.Trim();
        }

        return null;
    }

    /// <summary>
    /// Content may be a plain string or an array of parts. Each part is either a string or an
    /// object with a string "text". An array with no text returns null, so ReadDeltas drops it.
    /// </summary>
    private static string? Text(JsonElement content)
    {
        if (content.ValueKind == JsonValueKind.String) return content.GetString();
        if (content.ValueKind != JsonValueKind.Array) return null;
        var builder = new StringBuilder();
        foreach (var part in content.EnumerateArray())
        {
            if (part.ValueKind == JsonValueKind.String)
                builder.Append(part.GetString());
            else if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                builder.Append(text.GetString());
        }

        return builder.Length == 0 ? null : builder.ToString();
    }
}
