/*
 * Saves and loads the resume profile and prompt settings through the API client, one HTTP call per
 * method, with no user id in any path or body.
 */
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Infrastructure.Api;
public sealed class ApiProfileRepository(MelneNixApiClient api) : IProfileRepository
{
    public Task SaveResumeAsync(ResumeProfile resume, CancellationToken cancellationToken) =>
        api.PostNoContentAsync("api/v1/wpf/local/profile/resume", resume, cancellationToken);
    /// <summary>
    /// A missing resume comes back as null, while the prompt read below uses the non-nullable call.
    /// </summary>
    public Task<ResumeProfile?> GetResumeAsync(CancellationToken cancellationToken) =>
        api.GetNullableAsync<ResumeProfile>("api/v1/wpf/local/profile/resume", cancellationToken);
    public Task SavePromptAsync(PromptSettings prompt, CancellationToken cancellationToken) =>
        api.PostNoContentAsync("api/v1/wpf/local/profile/prompt", prompt, cancellationToken);
    public Task<PromptSettings> GetPromptAsync(CancellationToken cancellationToken) =>
        api.GetAsync<PromptSettings>("api/v1/wpf/local/profile/prompt", cancellationToken);
}
