/*
 * Splits a model's answer text into prose and fenced code blocks, then splits each prose block
 * into plain, bold and inline-code spans for display. Parse works on the whole answer first, and
 * Spans is meant for the text of each prose block it returns. Add drops empty pieces, so neither
 * list ever holds an empty string. Earliest picks whichever marker comes first.
 */
namespace InterviewPractice.Core.Services;

public sealed record AnswerSpan(string Text, AnswerSpanKind Kind);

public sealed record AnswerBlock(AnswerBlockKind Kind, string Text, string? Language);

public static class AnswerFormatter
{
    public static IReadOnlyList<AnswerBlock> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var blocks = new List<AnswerBlock>();
        // Line endings are normalised before splitting so the language check can find '\n'.
        // Splitting on triple backticks makes every odd-indexed part the inside of a fence:
        // "a```cs\nx```b" gives ["a", "cs\nx", "b"]. A fence that is never closed leaves the rest
        // of the text as code.
        var parts = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split("```", StringSplitOptions.None);
        for (var i = 0; i < parts.Length; i++)
        {
            var content = parts[i];
            if (i % 2 == 1)
            {
                string? language = null;
                var newline = content.IndexOf('\n');
                if (newline >= 0)
                {
                    var firstLine = content[..newline].Trim();
                    // The first line counts as a language tag only if it is a single short word of
                    // 1 to 23 characters with no spaces. Otherwise it stays in the code.
                    if (firstLine.Length > 0 && firstLine.Length < 24 && !firstLine.Contains(' '))
                    {
                        language = firstLine;
                        content = content[(newline + 1)..];
                    }
                }

                // A fence containing only newlines produces no block.
                content = content.Trim('\n');
                if (content.Length > 0) blocks.Add(new AnswerBlock(AnswerBlockKind.Code, content, language));
            }
            else
            {
                var prose = content.Trim();
                if (prose.Length > 0) blocks.Add(new AnswerBlock(AnswerBlockKind.Prose, prose, null));
            }
        }
        return blocks;
    }

    public static IReadOnlyList<AnswerSpan> Spans(string prose)
    {
        var spans = new List<AnswerSpan>();
        var index = 0;
        while (index < prose.Length)
        {
            var bold = prose.IndexOf("**", index, StringComparison.Ordinal);
            var code = prose.IndexOf('`', index);
            // When neither marker is found, next equals prose.Length and the remaining text is
            // emitted as plain.
            var next = Earliest(bold, code, prose.Length);
            if (next == prose.Length)
            {
                Add(spans, prose[index..], AnswerSpanKind.Text);
                break;
            }
            if (next > index) Add(spans, prose[index..next], AnswerSpanKind.Text);

            if (next == bold)
            {
                var close = prose.IndexOf("**", next + 2, StringComparison.Ordinal);
                // An unclosed "**" stops parsing, and the rest of the text, markers included, is
                // kept as plain text.
                if (close < 0) { Add(spans, prose[next..], AnswerSpanKind.Text); break; }
                Add(spans, prose[(next + 2)..close], AnswerSpanKind.Important);
                index = close + 2;
            }
            else
            {
                var close = prose.IndexOf('`', next + 1);
                // An unmatched backtick or an empty pair "``" is kept as plain text from that
                // point to the end.
                if (close < 0 || close == next + 1) { Add(spans, prose[next..], AnswerSpanKind.Text); break; }
                Add(spans, prose[(next + 1)..close], AnswerSpanKind.Code);
                index = close + 1;
            }
        }
        return spans;
    }

    private static void Add(List<AnswerSpan> spans, string text, AnswerSpanKind kind)
    {
        if (text.Length > 0) spans.Add(new AnswerSpan(text, kind));
    }

    private static int Earliest(int bold, int code, int end)
    {
        var result = end;
        if (bold >= 0) result = bold;
        if (code >= 0 && code < result) result = code;
        return result;
    }
}
