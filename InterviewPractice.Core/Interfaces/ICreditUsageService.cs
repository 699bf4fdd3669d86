/*
 * Reports an operation's elapsed milliseconds under a token and returns a credit usage decision.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface ICreditUsageService
{
    Task<CreditUsageDecision> ReportUsageAsync(Guid token, string operation, long elapsedMs, CancellationToken ct);
}
