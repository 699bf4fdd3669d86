using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

/// <summary>
/// RemainingSeconds null means no limit was reported; Message explains a refusal.
/// </summary>
public sealed class CreditUsageDecision
{
    public bool Allowed { get; set; }
    public double? RemainingSeconds { get; set; }

    /// <summary>
    /// True when the usage comes out of a paid credit balance rather than included time.
    /// </summary>
    public bool IsCredit { get; set; }
    public string Message { get; set; } = "";
}
