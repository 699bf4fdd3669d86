using System.Text.Json;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// Reads one message from Deepgram's streaming socket. Kinds are the ones HandleMessage acts on:
/// Results, SpeechStarted, UtteranceEnd and Error; anything else is Ignore.
/// </summary>
public static class DeepgramMessageParser
{
    public static DeepgramServerMessage Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return DeepgramServerMessage.Ignore;

        var type = Text(root, "type");
        // Deepgram reports some failures without a type, only with err_code and err_msg.
        if (string.Equals(type, "Error", StringComparison.OrdinalIgnoreCase) || root.TryGetProperty("err_code", out _))
        {
            var error = Text(root, "description") ?? Text(root, "message") ?? Text(root, "err_msg") ?? Text(root, "variant");
            return new DeepgramServerMessage("Error", null, false, null, error);
        }

        switch (type)
        {
            case "SpeechStarted":
            case "UtteranceEnd":
                return new DeepgramServerMessage(type, null, false, null, null);
            case "Results":
                string? transcript = null;
                double? confidence = null;
                if (root.TryGetProperty("channel", out var channel)
                    && channel.TryGetProperty("alternatives", out var alternatives)
                    && alternatives.ValueKind == JsonValueKind.Array
                    && alternatives.GetArrayLength() > 0)
                {
                    var best = alternatives[0];
                    transcript = Text(best, "transcript");
                    if (best.TryGetProperty("confidence", out var value) && value.ValueKind == JsonValueKind.Number) confidence = value.GetDouble();
                }

                var isFinal = root.TryGetProperty("is_final", out var final) && final.ValueKind == JsonValueKind.True;
                return new DeepgramServerMessage("Results", transcript, isFinal, confidence, null);
            default:
                return DeepgramServerMessage.Ignore;
        }
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
