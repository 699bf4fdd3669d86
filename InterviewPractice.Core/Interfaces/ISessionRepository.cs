/*
 * Keeps practice sessions and their turns. A session is created from a mode, a category and a
 * title and is returned to the caller, and turns are added separately. Sessions can then be ended,
 * listed as summaries, fetched by id as a nullable result, or deleted by id.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface ISessionRepository
{
    Task<PracticeSession> CreateAsync(SessionMode mode, InterviewCategory category, string title, CancellationToken cancellationToken = default);
    Task AddTurnAsync(SessionTurn turn, CancellationToken cancellationToken = default);
    Task EndAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken cancellationToken);
    Task<PracticeSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid sessionId, CancellationToken cancellationToken = default);
}
