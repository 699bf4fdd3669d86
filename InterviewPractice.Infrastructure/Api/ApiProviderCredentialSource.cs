/*
 * Fetches the server-held key for a named provider, refusing unknown provider names and non-HTTPS
 * connections before any request is made.
 */
using System.Threading;
using System.Threading.Tasks;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;

namespace InterviewPractice.Infrastructure.Api;

public sealed class ApiProviderCredentialSource(MelneNixApiClient api, ApiOptions options) : IProviderCredentialSource
{
    public async Task<string> GetRequiredKeyAsync(string provider, CancellationToken cancellationToken)
    {
        if (provider is not ("assistant" or "groq" or "deepgram"))
            throw new ArgumentOutOfRangeException(nameof(provider));
        // The key is only requested when the configured base address uses HTTPS, and GetBaseUri
        // itself also throws on an invalid address.
        if (options.GetBaseUri().Scheme != Uri.UriSchemeHttps)
            throw new InterviewPracticeException("The service connection must use HTTPS. Please contact support.");
        var key = await api.GetNullableAsync<string>($"api/v1/wpf/me/api-keys/{provider}", cancellationToken).ConfigureAwait(false);
        // A null, empty or whitespace key is an error; otherwise surrounding whitespace is
        // trimmed.
        return string.IsNullOrWhiteSpace(key)
            ? throw new InterviewPracticeException($"The {provider} service is not configured on the server. Please contact support.")
            : key.Trim();
    }
}
