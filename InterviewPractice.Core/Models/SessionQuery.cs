/*
 * Filter for listing one owner's sessions: optional search text, a sort order that defaults to
 * newest, a status filter and an optional limit.
 */
namespace InterviewPractice.Core.Models;

public sealed class SessionQuery
{
    public required string OwnerUserId { get; init; }
    public string? Search { get; init; }
    public SessionSort Sort { get; init; } = SessionSort.Newest;
    public bool ActiveOrEndedOnly { get; init; }
    public int? Limit { get; init; }
}
