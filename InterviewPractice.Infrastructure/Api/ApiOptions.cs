/*
 * Holds the bound API settings and turns the base address into a validated absolute URI.
 */
namespace InterviewPractice.Infrastructure.Api;

public sealed class ApiOptions
{
    public const string SectionName = "Api";
    public string BaseUrl { get; set; } = "https://api.melnenix.com/";
    public int TimeoutSeconds { get; set; } = 30;
    public Uri GetBaseUri()
    {
        if (!Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("The MelneNix API URL is invalid.");
        // Trailing slashes collapse to exactly one, so a path ending in /x or /x// becomes /x/,
        // and relative request paths append to it rather than replace its last segment.
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/", UriKind.Absolute);
    }
}
