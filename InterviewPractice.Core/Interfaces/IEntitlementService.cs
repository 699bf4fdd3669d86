/*
 * Returns an entitlement decision for an interview session, either on plain evaluation or when
 * interview access begins.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IEntitlementService
{
    Task<EntitlementDecision> EvaluateAsync(InterviewSession session, CancellationToken cancellationToken);
    Task<EntitlementDecision> BeginInterviewAccessAsync(InterviewSession session, CancellationToken cancellationToken);
}
