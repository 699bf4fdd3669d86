/*
 * Keeps resumes and documents as stored resources made from a file name and text, listed and added
 * per owner user id.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface ILocalResourceRepository
{
    Task<IReadOnlyList<StoredResource>> ListResumesAsync(string ownerUserId, CancellationToken cancellationToken = default);
    Task<StoredResource> AddResumeAsync(string ownerUserId, string fileName, string text, CancellationToken cancellationToken = default);
    Task<StoredResource?> GetResumeAsync(Guid resumeId, CancellationToken cancellationToken);
    Task<IReadOnlyList<StoredResource>> ListDocumentsAsync(string ownerUserId, CancellationToken cancellationToken = default);
    Task<StoredResource> AddDocumentAsync(string ownerUserId, string fileName, string text, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches documents in one call for a list of ids, while a resume is looked up singly and may
    /// come back null.
    /// </summary>
    Task<IReadOnlyList<StoredResource>> GetDocumentsAsync(IReadOnlyList<Guid> documentIds, CancellationToken cancellationToken);
}
