/*
 * One question in a practice session, with the user's answer, an optional score and the feedback
 * given.
 */
namespace InterviewPractice.Core.Models;

public sealed class SessionTurn
{
    public Guid Id { get; init; }
    public Guid SessionId { get; init; }
    public string Question { get; init; } = "";
    public string UserAnswer { get; init; } = "";
    public int? Score { get; init; }
    public string FeedbackSummary { get; init; } = "";
    public string ImprovedAnswer { get; init; } = "";
    public string Details { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// An answer of only whitespace counts as none.
    /// </summary>
    public bool HasUserAnswer => !string.IsNullOrWhiteSpace(UserAnswer);
    /// <summary>
    /// A score of 8 shows as "8 / 10"; a null score shows "Not scored".
    /// </summary>
    public string ScoreText => Score is { } value ? $"{value} / 10" : "Not scored";
    public string CreatedAtText => CreatedAt.ToLocalTime().ToString("g");
}
