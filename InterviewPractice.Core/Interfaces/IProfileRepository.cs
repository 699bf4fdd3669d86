/*
 * Saves and loads one resume profile and one set of prompt settings; the getters take no key and
 * may return null.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IProfileRepository
{
    Task SaveResumeAsync(ResumeProfile resume, CancellationToken cancellationToken);
    Task<ResumeProfile?> GetResumeAsync(CancellationToken cancellationToken = default);
    Task SavePromptAsync(PromptSettings prompt, CancellationToken cancellationToken);
    Task<PromptSettings?> GetPromptAsync(CancellationToken cancellationToken = default);
}
