/*
 * List-row view of a practice session that turns its mode, category, turn count and average score
 * into display text; Subtitle joins these into one line.
 */
using InterviewPractice.Core.Services;

namespace InterviewPractice.Core.Models;

public sealed class SessionSummary
{
    public Guid Id { get; init; }
    public SessionMode Mode { get; init; }
    public InterviewCategory Category { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public int TurnCount { get; init; }
    public double? AverageScore { get; init; }
    public string Title { get; init; } = "";
    public string ModeName => Mode switch
    {
        SessionMode.MockInterview => "Mock interview",
        SessionMode.QuestionPractice => "Question practice",
        SessionMode.Discussion => "Discussion",
        _ => Mode.ToString()
    };
    public string CategoryName => CategoryCatalog.Get(Category).Name;
    public string StartedAtText => StartedAt.ToLocalTime().ToString("g");
    /// <summary>
    /// One decimal place in the current culture, so an average of 7 shows as "7.0 / 10"; a null
    /// average shows "Not scored".
    /// </summary>
    public string ScoreText => AverageScore is { } score ? $"{score:0.0} / 10" : "Not scored";
    public string Subtitle => $"{ModeName} · {CategoryName} · {TurnCount} turn(s) · {ScoreText}";
}
