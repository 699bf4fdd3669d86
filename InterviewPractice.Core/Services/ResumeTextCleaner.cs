namespace InterviewPractice.Core.Services;

using System.Text;

/// <summary>Turns editor typography and indentation into dense single-spaced resume text.</summary>
public static class ResumeTextCleaner {
    public static string Clean(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Line endings are normalised to '\n' first, so CRLF does not count as two line breaks.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var builder = new StringBuilder(normalized.Length);
        var lineEnded = false;
        var previousIsSpace = false;
        foreach (var character in normalized) {
            if (character == '\n') {
                if (!lineEnded) {
                    // Drops a space left before a line break, so no line ends in trailing
                    // whitespace.
                    if (previousIsSpace && builder.Length > 0) builder.Length--;
                    // Repeated newlines collapse to one, which removes blank lines between
                    // paragraphs.
                    builder.Append('\n');
                    lineEnded = true;
                    previousIsSpace = false;
                }
                continue;
            }
            // Control characters are dropped, but a tab is whitespace and separates words like a
            // space; as indentation it is dropped below.
            if (char.IsControl(character) && !char.IsWhiteSpace(character)) continue;
            if (char.IsWhiteSpace(character)) {
                // Leading whitespace on a line is dropped, and runs of spaces collapse to one.
                if (!previousIsSpace && !lineEnded) {
                    builder.Append(' ');
                    previousIsSpace = true;
                }
                continue;
            }
            builder.Append(character);
            lineEnded = false;
            previousIsSpace = false;
        }
        return builder.ToString().Trim();
    }
}
