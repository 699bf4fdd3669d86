/*
 * Creates, records, ends, lists, reads and deletes practice sessions through the API client, one
 * HTTP call per method, with session ids placed in paths in hyphenated D format.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Infrastructure.Api;
public sealed class ApiSessionRepository(MelneNixApiClient api) : ISessionRepository
{
    /// <summary>
    /// Mode, category and title are sent together as one anonymous object in the POST body.
    /// </summary>
    public Task<PracticeSession> CreateAsync(SessionMode mode, InterviewCategory category, string title, CancellationToken cancellationToken) =>
        api.PostAsync<object, PracticeSession>("api/v1/wpf/local/sessions", new { mode, category, title }, cancellationToken);

    public Task AddTurnAsync(SessionTurn turn, CancellationToken cancellationToken) =>
        api.PostNoContentAsync("api/v1/wpf/local/sessions/turns", turn, cancellationToken);

    /// <summary>
    /// Ending posts an empty object as the body, since the id in the path is the only data the call
    /// carries.
    /// </summary>
    public Task EndAsync(Guid sessionId, CancellationToken cancellationToken) =>
        api.PostNoContentAsync($"api/v1/wpf/local/sessions/{sessionId:D}/end", new { }, cancellationToken);

    /// <summary>
    /// The await converts the client's List into the IReadOnlyList that the interface returns.
    /// </summary>
    public async Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken cancellationToken) =>
        await api.GetAsync<List<SessionSummary>>("api/v1/wpf/local/sessions", cancellationToken).ConfigureAwait(false);
    public Task<PracticeSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken) =>
        api.GetNullableAsync<PracticeSession>($"api/v1/wpf/local/sessions/{sessionId:D}", cancellationToken);
    public Task DeleteAsync(Guid sessionId, CancellationToken cancellationToken) =>
        api.DeleteNoContentAsync($"api/v1/wpf/local/sessions/{sessionId:D}", cancellationToken);
}
