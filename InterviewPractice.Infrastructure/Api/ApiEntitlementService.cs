/*
 * Passes entitlement checks and credit usage reports to the server's entitlement endpoints. The
 * current entitlement is read with a GET, and interview access is claimed with a POST. Both of
 * those calls share one response shape, which EntitlementDecisionMapper turns into an
 * EntitlementDecision. A usage report returns the server's CreditUsageDecision unchanged.
 */
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Infrastructure.Api;

public sealed class ApiEntitlementService(MelneNixApiClient api) : IEntitlementService, ICreditUsageService
{
    /// <summary>
    /// The token, operation name and elapsed milliseconds are sent together as one JSON body.
    /// </summary>
    public Task<CreditUsageDecision> ReportUsageAsync(Guid token, string operation, long elapsedMs, CancellationToken ct)
        => api.PostAsync<object, CreditUsageDecision>("api/v1/wpf/me/entitlement/usage",
            new { Token = token, Operation = operation, ElapsedMs = elapsedMs }, ct);

    public async Task<EntitlementDecision> EvaluateAsync(InterviewSession session, CancellationToken cancellationToken)
        => Map(await api.GetAsync<EntitlementApiResponse>("api/v1/wpf/me/entitlement", cancellationToken));

    /// <summary>
    /// An empty JSON object is posted as the body.
    /// </summary>
    public async Task<EntitlementDecision> BeginInterviewAccessAsync(InterviewSession session, CancellationToken cancellationToken)
        => Map(await api.PostAsync<object, EntitlementApiResponse>("api/v1/wpf/me/entitlement/start-interview", new { }, cancellationToken));

    private static EntitlementDecision Map(EntitlementApiResponse response) => EntitlementDecisionMapper.Map(response);
}

/// <summary>
/// Wire shape shared by both entitlement endpoints before it is mapped.
/// </summary>
public sealed class EntitlementApiResponse
{
    public string UserId { get; set; } = "";
    public bool CanConnect { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Starts as an empty model, so a response that omits the entitlement leaves an empty model
    /// rather than null.
    /// </summary>
    public EntitlementApiModel Entitlement { get; set; } = new();
}

public sealed class EntitlementApiModel
{
    public string Kind { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string Label { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>
    /// Granted and remaining credits are nullable, while the used count defaults to zero.
    /// </summary>
    public int? CreditsGranted { get; set; }
    public int? CreditsRemaining { get; set; }
    public int CreditsUsed { get; set; }
    public DateTimeOffset ActivatedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public string PaymentMode { get; set; } = "";
    public string? LastOrderId { get; set; }
    public string? LastPaymentId { get; set; }
    public string Status { get; set; } = "";
}
