/*
 * Stores interview sessions and their attached records. Sessions are listed by query, fetched by
 * id as a nullable result, saved as drafts and moved between statuses by id alone. Transcript
 * segments and generated answers are added as separate records.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IInterviewSessionRepository
{
    Task<IReadOnlyList<InterviewSession>> ListAsync(SessionQuery query, CancellationToken cancellationToken = default);
    Task<InterviewSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken);
    Task SaveDraftAsync(InterviewSession session, CancellationToken cancellationToken);
    Task UpdateStatusAsync(Guid sessionId, InterviewSessionStatus status, CancellationToken cancellationToken);
    Task AddTranscriptSegmentAsync(TranscriptSegment segment, CancellationToken cancellationToken);
    Task AddAnswerAsync(GeneratedAnswer answer, CancellationToken cancellationToken);
}
