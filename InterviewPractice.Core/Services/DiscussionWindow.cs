/*
 * Chooses which transcript lines to show and ask about in the manual question flow. Build orders
 * non-blank segments by Sequence and prefers those after the last answered sequence. When that
 * slice is short and fresh, it widens to the recent time window, then caps the line count and
 * labels each line with a speaker role. ResolveQuestion then uses the typed question, the detected
 * one, or questions found in those lines, in that order.
 */
using System.Collections.Generic;
using System.Linq;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Services;

/// <summary>
/// Shared policy for the manual question modal. It mixes a short quiet pause with a
/// bounded lookback window, then gives prior interviewer questions precedence.
/// </summary>
public static class DiscussionWindow {
    public const int LookbackSeconds = 40;
    public const int MinLookbackSeconds = 20;
    public const int MaxLines = 100;
    public const int MaxLineCharacters = 2000;

    public static IReadOnlyList<string> Build(
        IEnumerable<TranscriptSegment> transcript,
        int answeredSequence,
        DateTimeOffset now,
        string? partialText = null)
    {
        var ordered = transcript
            .Where(segment => !string.IsNullOrWhiteSpace(segment.Text))
            .OrderBy(segment => segment.Sequence)
            .ToList();
        var unanswered = ordered.Where(segment => segment.Sequence > answeredSequence).ToList();
        // With nothing unanswered, the fallback is every segment from the last LookbackSeconds,
        // answered or not.
        var selected = unanswered.Count > 0
            ? unanswered
            : ordered.Where(segment => segment.CreatedAt >= now.AddSeconds(-LookbackSeconds)).ToList();
        var recent = ordered.Where(segment => segment.CreatedAt >= now.AddSeconds(-LookbackSeconds)).ToList();

        // A brief unanswered pause must not discard the interviewer's setup moments earlier.
        if (unanswered.Count > 0 && (now - unanswered[0].CreatedAt).TotalSeconds < MinLookbackSeconds && recent.Count > selected.Count) {
            selected = recent;
        }

        if (selected.Count > MaxLines) selected = selected.TakeLast(MaxLines).ToList();
        var lines = selected.Select(segment => Format(segment.Speaker, segment.Text))
            .Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        // The in-progress partial text goes last with no speaker label and is only length-capped.
        if (!string.IsNullOrWhiteSpace(partialText)) lines.Add(Trim(partialText.Trim(), MaxLineCharacters));
        return lines;
    }

    public static string ResolveQuestion(
        string? typedQuestion,
        string? detectedQuestion,
        IReadOnlyList<string> discussion)
    {
        if (!string.IsNullOrWhiteSpace(typedQuestion)) return typedQuestion.Trim();
        if (!string.IsNullOrWhiteSpace(detectedQuestion)) return detectedQuestion.Trim();
        if (discussion.Count == 0) return "";

        var questions = QuestionDetector.FindQuestions(string.Join(' ', discussion));
        // Up to the six latest detected questions are joined. If none are found, the raw
        // discussion is returned one entry per line.
        return questions.Count > 0 ? string.Join(' ', questions.TakeLast(6)) : string.Join('\n', discussion);
    }

    private static string Format(string speaker, string text)
        => Trim($"{speaker switch { "System" or "Interviewer" => "Interviewer", "Microphone" or "Candidate" => "Candidate", _ when !string.IsNullOrWhiteSpace(speaker) => speaker.Trim(), _ => "Speaker" }}: {text.Trim()}", MaxLineCharacters);

    private static string Trim(string value, int max) => value.Length <= max ? value : value[..max];
}
