/*
 * Read-only record of one practice session: its mode, category, start and optional end time, title
 * and turns.
 */
namespace InterviewPractice.Core.Models;

public sealed class PracticeSession
{
    public Guid Id { get; init; }
    public SessionMode Mode { get; init; }
    public InterviewCategory Category { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    public string Title { get; init; } = "";
    public IReadOnlyList<SessionTurn> Turns { get; init; } = [];
}
