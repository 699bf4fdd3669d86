/*
 * Result of an entitlement check; CanConnect defaults to true, so a decision that leaves it unset
 * permits connecting.
 */
namespace InterviewPractice.Core.Models;

public sealed class EntitlementDecision
{
    public EntitlementKind Kind { get; init; }
    public bool CanConnect { get; init; } = true;
    public bool IsSimulated { get; init; }
    public TimeSpan? SessionTimeLimit { get; init; }
    public DateTimeOffset? AllowedUntilUtc { get; init; }
    public string Message { get; init; } = "";
    public string? PlanLabel { get; init; }
}
