/*
 * Binds the "Updates" configuration section. IsConfigured is true only when ApiBaseUrl trims to an
 * absolute http or https address, so the empty default counts as unconfigured.
 */
namespace InterviewPractice.Infrastructure.Configuration;

public sealed class UpdateOptions
{
    public const string SectionName = "Updates";
    public bool IsConfigured => Uri.TryCreate(ApiBaseUrl?.Trim(), UriKind.Absolute, out var uri) &&
                                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    public string ApiBaseUrl { get; set; } = "";
    public string ProductKey { get; set; } = "wpf";
}
