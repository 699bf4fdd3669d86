using InterviewPractice.Core.Models;
namespace InterviewPractice.Infrastructure.Api;
public static class EntitlementDecisionMapper
{
    /// <summary>
    /// Maps server plan names to a kind case-insensitively; an unknown name counts as Free when
    /// connecting is allowed and as Denied otherwise.
    /// </summary>
    public static EntitlementDecision Map(EntitlementApiResponse response)
    {
        var entitlement = response.Entitlement;
        return new EntitlementDecision
        {
            Kind = entitlement.Kind?.Trim().ToLowerInvariant() switch
            {
                "paid" or "subscription" or "pro" or "unlimited" or "credits" => EntitlementKind.Paid,
                "free" or "trial" or "free-trial" => EntitlementKind.Free,
                _ => response.CanConnect ? EntitlementKind.Free : EntitlementKind.Denied
            },
            CanConnect = response.CanConnect,
            Message = string.IsNullOrWhiteSpace(response.Message) ? entitlement.Detail ?? "" : response.Message,
            AllowedUntilUtc = entitlement.ExpiresAt,
            PlanLabel = entitlement.Label
        };
    }
}
