/*
 * Stores and reads a user's resumes and documents through the remote API. Each method turns its
 * arguments into one HTTP call on the shared API client, and resumes and documents use parallel
 * sets of endpoints.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Infrastructure.Api;

public sealed class ApiLocalResourceRepository(MelneNixApiClient api) : ILocalResourceRepository
{
    /// <summary>
    /// Awaiting here lets the List the client returns be handed back as an IReadOnlyList. The owner
    /// id is escaped so characters such as &amp; or spaces stay inside the query value.
    /// </summary>
    public async Task<IReadOnlyList<StoredResource>> ListResumesAsync(string ownerUserId, CancellationToken cancellationToken) =>
        await api.GetAsync<List<StoredResource>>("api/v1/wpf/local/resumes?ownerUserId=" + Uri.EscapeDataString(ownerUserId), cancellationToken).ConfigureAwait(false);
    public Task<StoredResource> AddResumeAsync(string ownerUserId, string fileName, string text, CancellationToken cancellationToken) =>
        api.PostAsync<object, StoredResource>("api/v1/wpf/local/resumes", new { ownerUserId, fileName, text }, cancellationToken);
    public Task<StoredResource?> GetResumeAsync(Guid resumeId, CancellationToken cancellationToken) =>
        api.GetNullableAsync<StoredResource>($"api/v1/wpf/local/resumes/{resumeId:D}", cancellationToken);
    public async Task<IReadOnlyList<StoredResource>> ListDocumentsAsync(string ownerUserId, CancellationToken cancellationToken) =>
        await api.GetAsync<List<StoredResource>>("api/v1/wpf/local/documents?ownerUserId=" + Uri.EscapeDataString(ownerUserId), cancellationToken).ConfigureAwait(false);
    public Task<StoredResource> AddDocumentAsync(string ownerUserId, string fileName, string text, CancellationToken cancellationToken) =>
        api.PostAsync<object, StoredResource>("api/v1/wpf/local/documents", new { ownerUserId, fileName, text }, cancellationToken);
    /// <summary>
    /// An empty id list returns an empty result without any request. Otherwise all ids are sent
    /// together in one POST body, and the matching resources come back as a list.
    /// </summary>
    public async Task<IReadOnlyList<StoredResource>> GetDocumentsAsync(IReadOnlyList<Guid> documentIds, CancellationToken cancellationToken) =>
        documentIds.Count == 0 ? [] : await api.PostAsync<IReadOnlyList<Guid>, List<StoredResource>>("api/v1/wpf/local/documents/read", documentIds, cancellationToken).ConfigureAwait(false);
}
