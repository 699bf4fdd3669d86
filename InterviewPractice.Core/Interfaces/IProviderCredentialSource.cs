/*
 * Looks up the required key for a named provider; the result may be null.
 */
namespace InterviewPractice.Core.Interfaces;

public interface IProviderCredentialSource
{
    Task<string?> GetRequiredKeyAsync(string provider, CancellationToken cancellationToken);
}
