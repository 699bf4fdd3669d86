/*
 * Keeps a rolling list of final transcript segments, a summary of their tail and the current
 * interviewer question, all updated by AddFinalSegment. MarkAnswered only clears the flag, so the
 * next detected question replaces CurrentQuestion instead of extending it.
 */
namespace InterviewPractice.Core.Services;

using System.Collections.Generic;
using System.Linq;
using InterviewPractice.Core.Interfaces;

/// <summary>Holds the transcript slice and detected question shared by overlay and AI window.</summary>
public sealed class QuestionContextService : IQuestionContextService {
    public string CurrentQuestion { get; private set; }
    public bool HasUnansweredQuestion { get; private set; }
    public string Summary { get; private set; } = "";
    public IReadOnlyList<string> RecentSegments => _recent;

    public const int MaxRecentSegments = 64;
    public const int MaxSummaryCharacters = 2000;

    public void AddFinalSegment(string text) {
        if (string.IsNullOrWhiteSpace(text)) return;
        _recent.Add(text.Trim());
        // Only the newest 64 segments are kept, and the oldest are dropped first.
        if (_recent.Count > MaxRecentSegments) _recent.RemoveRange(0, _recent.Count - MaxRecentSegments);
        Summary = BuildSummary();

        var questions = QuestionDetector.FindQuestions(text);
        if (questions.Count > 0) {
            var interviewerQuestion = string.Join(' ', questions);
            // While a question is unanswered, new ones are appended to it, so "Why use Go?"
            // followed by "For how long?" gives "Why use Go? For how long?".
            CurrentQuestion = HasUnansweredQuestion && !string.IsNullOrWhiteSpace(CurrentQuestion)
                ? CurrentQuestion.Trim() + " " + interviewerQuestion
                : interviewerQuestion;
            HasUnansweredQuestion = true;
        }
    }

    public void MarkAnswered() => HasUnansweredQuestion = false;

    private string BuildSummary() {
        // Joins the last 24 segments with spaces and, when the result exceeds 2000 characters,
        // keeps its final 2000.
        var skip = Math.Max(0, _recent.Count - 24);
        var joined = string.Join(' ', _recent.Skip(skip));
        return joined.Length <= MaxSummaryCharacters ? joined : joined[^MaxSummaryCharacters..];
    }
    private readonly List<string> _recent = new();
}
