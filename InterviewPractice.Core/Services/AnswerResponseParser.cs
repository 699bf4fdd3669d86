/*
 * Extracts a question and answer pair from a model reply that may be JSON, JSON inside a code
 * fence, labelled text or plain prose. Parse removes one outer fence, then tries a full JSON
 * parse, then a regex read of the two JSON string fields, then "Question:"/"Answer:" labels, and
 * finally returns the whole text as the answer. A stage is used only if it yields a non-blank
 * answer. A blank question from any stage is replaced by the caller's fallback.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace InterviewPractice.Core.Services;

public static class AnswerResponseParser
{
    /// <param name="fallbackQuestion">Question text to show when the model does not return one (e.g. meeting discussion).</param>
    public static (string Question, string Answer) Parse(string? text, string? fallbackQuestion = null)
    {
        var fallback = (fallbackQuestion ?? "").Trim();
        var stripped = StripCodeFences(text).Trim();
        if (string.IsNullOrWhiteSpace(stripped))
        {
            return (fallback, "");
        }

        // JSON that has a question but a blank answer falls through to label parsing, and then to
        // returning the raw text.
        if (TryParseJson(stripped, out var question, out var answer) && !string.IsNullOrWhiteSpace(answer))
        {
            return (Pick(question, fallback), answer);
        }

        if (TryParseLabels(stripped, out var parsedQuestion, out var parsedAnswer) && !string.IsNullOrWhiteSpace(parsedAnswer))
        {
            return (Pick(parsedQuestion, fallback), parsedAnswer);
        }

        return (fallback, stripped);
    }

    private static string Pick(string parsed, string fallback)
        => string.IsNullOrWhiteSpace(parsed) ? fallback : parsed.Trim();

    private static bool TryParseJson(string text, out string question, out string answer)
    {
        question = "";
        answer = "";
        // The regex reader runs only when the text between the braces is not valid JSON or a field
        // is not a string.
        if (TryReadJsonDocument(text, out var q, out var a))
        {
            question = q;
            answer = a;
            return !string.IsNullOrWhiteSpace(question) || !string.IsNullOrWhiteSpace(answer);
        }

        question = ReadJsonStringField(text, "question");
        answer = ReadJsonStringField(text, "answer");
        return !string.IsNullOrWhiteSpace(question) || !string.IsNullOrWhiteSpace(answer);
    }

    private static bool TryReadJsonDocument(string text, out string question, out string answer)
    {
        question = "";
        answer = "";
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // Parsing runs on the span from the first '{' to the last '}', so text around the object
        // is ignored: "Sure! {...} Hope this helps" still parses.
        if (start < 0 || end <= start) return false;
        try
        {
            using var document = JsonDocument.Parse(text[start..(end + 1)]);
            var root = document.RootElement;
            if (root.TryGetProperty("question", out var q)) question = q.GetString()?.Trim() ?? "";
            if (root.TryGetProperty("answer", out var a)) answer = a.GetString()?.Trim() ?? "";
            return true;
        }
        // GetString throws InvalidOperationException, not JsonException, if the field is not a
        // string; either way the field reader below takes over.
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    private static string ReadJsonStringField(string text, string field)
    {
        // Matches "field" then a colon and an opening quote, with any whitespace and ignoring
        // case. The loop then reads until an unescaped quote or the end of the text, so a reply
        // cut off partway through the answer still yields what arrived.
        var pattern = "\"" + field + "\"\\s*:\\s*\"";
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return "";
        var index = match.Index + match.Length;
        var result = new System.Text.StringBuilder();
        while (index < text.Length)
        {
            var c = text[index++];
            if (c == '\\' && index < text.Length)
            {
                var escaped = text[index++];
                result.Append(escaped switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '"' => '"',
                    '\\' => '\\',
                    _ => escaped
                });
                continue;
            }
            if (c == '"') break;
            result.Append(c);
        }
        return result.ToString().Trim();
    }

    private static bool TryParseLabels(string text, out string question, out string answer)
    {
        question = "";
        answer = "";
        var hasQuestion = TryFindLabel(text, "question", out var questionLabelStart, out var questionContentStart);
        var hasAnswer = TryFindLabel(text, "answer", out var answerLabelStart, out var answerContentStart);
        if (!hasQuestion && !hasAnswer) return false;
        // An answer label is required, and a question label on its own returns false.
        if (!hasAnswer) return false;

        if (hasQuestion)
        {
            // Whichever label comes first ends where the other label starts, and the later one
            // runs to the end of the text. For example, "Question: X\nAnswer: Y" gives X and Y.
            if (questionLabelStart < answerLabelStart)
            {
                question = SliceContent(text, questionContentStart, answerLabelStart);
                answer = SliceContent(text, answerContentStart, text.Length);
            }
            else
            {
                answer = SliceContent(text, answerContentStart, questionLabelStart);
                question = SliceContent(text, questionContentStart, text.Length);
            }
            return true;
        }

        answer = SliceContent(text, answerContentStart, text.Length);
        return !string.IsNullOrWhiteSpace(answer);
    }

    private static bool TryFindLabel(string text, string label, out int labelStart, out int contentStart)
    {
        labelStart = -1;
        contentStart = -1;
        // The label must start a line. It may follow up to three '#' and may be wrapped in ** or
        // __, followed by ':', '-' or an em dash. Case is ignored, and only the first match
        // counts.
        var pattern = @"(?im)^(?:\#{1,3}\s*)?(?:\*\*|__)?" + Regex.Escape(label) + @"(?:\*\*|__)?\s*[:\-—]\s*(?:\*\*|__)?\s*";
        var match = Regex.Match(text, pattern);
        if (!match.Success) return false;
        labelStart = match.Index;
        contentStart = match.Index + match.Length;
        return true;
    }

    private static string SliceContent(string text, int contentStart, int endExclusive)
    {
        // Out-of-range or inverted bounds return "" instead of throwing.
        if (contentStart < 0 || contentStart >= text.Length || endExclusive <= contentStart) return "";
        return text[contentStart..Math.Min(endExclusive, text.Length)].Trim();
    }

    private static string StripCodeFences(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var trimmed = text.Trim();
        // Only a reply that begins with a fence is unwrapped. Its opening line, including any
        // language tag, is dropped and the text is cut at the last fence. A fence with no
        // following newline is returned unchanged.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal)) return trimmed;

        var firstNewLine = trimmed.IndexOf('\n');
        if (firstNewLine < 0) return trimmed;

        trimmed = trimmed[(firstNewLine + 1)..];
        var closing = trimmed.LastIndexOf("```", StringComparison.Ordinal);
        if (closing >= 0) trimmed = trimmed[..closing];
        return trimmed.Trim();
    }
}
