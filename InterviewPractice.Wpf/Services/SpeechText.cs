namespace InterviewPractice.Wpf.Services;

/// <summary>Adds a recognised phrase to text already typed or heard, with one space between.</summary>
public static class SpeechText
{
    public static string Append(string? existing, string? phrase)
    {
        var start = existing?.TrimEnd() ?? "";
        var next = phrase?.Trim() ?? "";
        if (next.Length == 0) return start;
        return start.Length == 0 ? next : start + " " + next;
    }
}
