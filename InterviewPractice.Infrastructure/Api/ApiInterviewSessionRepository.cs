/*
 * Maps interview sessions, transcript segments and generated answers between the domain models and
 * the server's session endpoints. Listing first checks that the query's owner is the signed-in
 * user, then fetches one page of summaries and lets SessionQueryEvaluator filter it. A single read
 * returns full details, including transcript and questions. Saving a draft sends the whole session
 * with a PUT and copies the server's summary back onto the same object, so the caller's session
 * shows what was stored. Status strings pass through ToApiStatus on the way out and ParseStatus on
 * the way in.
 */
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Infrastructure.Api;

public sealed class ApiInterviewSessionRepository(MelneNixApiClient api,
    IAuthenticationService auth) : IInterviewSessionRepository
{
    public async Task<IReadOnlyList<InterviewSession>> ListAsync(SessionQuery query, CancellationToken cancellationToken)
    {
        // The ownership check runs before any request, so a mismatched owner never reaches the
        // server.
        RequireOwner(query.OwnerUserId);
        // Only the first page is fetched, at the largest size of 100: the query's limit is applied
        // locally after its other filters, so a page cut to the limit would miss matching sessions.
        const int pageSize = 100;
        var response = await api.GetAsync<ApiSessionListResponse>($"api/v1/wpf/interview-sessions?page=1&pageSize={pageSize}", cancellationToken);
        // Filtering, the limit and ordering from the query are applied locally to that page.
        return SessionQueryEvaluator.Apply(response.Items.Select(ToSession).ToList(), query);
    }

    public async Task<InterviewSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // A not-found error is recognised only by the words "not found" in the exception message,
        // in any case, and becomes null; every other failure is rethrown.
        try { return ToSession(await api.GetAsync<ApiSessionDetails>($"api/v1/wpf/interview-sessions/{sessionId:D}", cancellationToken)); }
        catch (InterviewPracticeException ex) when (ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)) { return null; }
    }

    public async Task SaveDraftAsync(InterviewSession session, CancellationToken cancellationToken)
    {
        // Blank fields are filled before sending: a missing title is built from role and company,
        // a missing language becomes English, and null strings become empty.
        var request = new ApiSaveSessionRequest
        {
            Title = string.IsNullOrWhiteSpace(session.Title) ? InterviewSession.CreateTitle(session.TargetRole, session.Company) : session.Title,
            SessionType = session.SessionType.ToString(),
            Status = ToApiStatus(session.Status),
            Company = session.Company ?? "",
            TargetRole = session.TargetRole ?? "",
            JobPostingUrl = session.JobPostingUrl ?? "",
            JobDescription = session.JobDescription ?? "",
            ResumeId = session.ResumeId,
            DocumentIds = session.DocumentIds,
            ResponseLanguage = string.IsNullOrWhiteSpace(session.ResponseLanguage) ? "English" : session.ResponseLanguage,
            ModelName = session.ModelName ?? "",
            AnswerStyle = session.AnswerStyle.ToString(),
            AiInstructions = session.AiInstructions ?? "",
            AutoGenerateAnswers = session.AutoGenerateAnswers,
            SaveTranscript = session.SaveTranscript,
            CreatedAt = session.CreatedAt,
            StartedAt = session.StartedAt,
            EndedAt = session.EndedAt
        };
        // The server answers with a summary of the stored session, which ApplySummary copies back
        // below.
        var saved = await api.PutAsync<ApiSaveSessionRequest, ApiSessionSummary>($"api/v1/wpf/interview-sessions/{session.Id:D}", request, cancellationToken);
        // The owner becomes the signed-in user; with nobody signed in, the session keeps its
        // existing owner.
        session.OwnerUserId = auth.GetCurrentUser()?.Id ?? session.OwnerUserId;
        ApplySummary(session, saved);
    }

    /// <summary>
    /// The status goes through ToApiStatus, so Ended reaches the server as "Completed", which
    /// ParseStatus reads back as Ended.
    /// </summary>
    public Task UpdateStatusAsync(Guid sessionId, InterviewSessionStatus status, CancellationToken cancellationToken)
        => api.PatchNoContentAsync($"api/v1/wpf/interview-sessions/{sessionId:D}/status", new { Status = ToApiStatus(status) }, cancellationToken);

    /// <summary>
    /// Each segment is posted under its own session's id, carrying its id, order, speaker, text,
    /// final flag and time.
    /// </summary>
    public Task AddTranscriptSegmentAsync(TranscriptSegment segment, CancellationToken cancellationToken)
        => api.PostNoContentAsync($"api/v1/wpf/interview-sessions/{segment.SessionId:D}/transcript",
            new { Id = segment.Id, segment.Sequence, segment.Speaker, segment.Text, segment.IsFinal, segment.CreatedAt }, cancellationToken);

    /// <summary>
    /// Answers follow the same pattern, with Source sent as its enum name.
    /// </summary>
    public Task AddAnswerAsync(GeneratedAnswer answer, CancellationToken cancellationToken)
        => api.PostNoContentAsync($"api/v1/wpf/interview-sessions/{answer.SessionId:D}/answers",
            new { Id = answer.Id, answer.Question, answer.Answer, Source = answer.Source.ToString(), answer.CreatedAt }, cancellationToken);

    /// <summary>
    /// The ids are compared case-insensitively; a null owner in the query or nobody signed in both
    /// throw.
    /// </summary>
    private void RequireOwner(string? ownerUserId)
    {
        var current = auth.GetCurrentUser()?.Id;
        if (string.IsNullOrWhiteSpace(current) || !string.Equals(current, ownerUserId, StringComparison.OrdinalIgnoreCase))
            throw new InterviewPracticeException("Please sign in again to view your sessions.");
    }

    /// <summary>
    /// Full mapping used by GetAsync; SaveTranscript is always set true here, and null transcript
    /// or question lists become empty lists.
    /// </summary>
    private static InterviewSession ToSession(ApiSessionDetails item) => new()
    {
        Id = item.Id,
        Title = item.Title ?? "",
        TargetRole = item.TargetRole ?? item.Role ?? "",
        Company = item.Company ?? "",
        SessionType = ParseEnum(item.SessionType, InterviewSessionType.Interview),
        Status = ParseStatus(item.Status),
        CreatedAt = item.CreatedAt,
        SaveTranscript = true,
        Segments = item.Transcript?.Select(segment => new TranscriptSegment
        {
            Id = segment.Id,
            SessionId = item.Id,
            Sequence = segment.Sequence,
            Speaker = segment.Speaker ?? "Microphone",
            Text = segment.Text ?? "",
            IsFinal = segment.IsFinal,
            CreatedAt = segment.CreatedAt
        }).ToList() ?? [],
        Answers = item.Questions?.Select(question => new GeneratedAnswer
        {
            Id = question.Id,
            SessionId = item.Id,
            Question = question.Question ?? "",
            Answer = question.Answer ?? "",
            Source = ParseEnum(question.Source, AnswerSource.Manual),
            CreatedAt = question.CreatedAt
        }).ToList() ?? []
    };

    /// <summary>
    /// Summary mapping used by ListAsync and by nothing else, so listed sessions carry no segments
    /// or answers.
    /// </summary>
    private static InterviewSession ToSession(ApiSessionSummary item) => new()
    {
        Id = item.Id,
        Title = item.Title ?? "",
        TargetRole = item.TargetRole ?? item.Role ?? "",
        Company = item.Company ?? "",
        SessionType = ParseEnum(item.SessionType, InterviewSessionType.Interview),
        Status = ParseStatus(item.Status),
        CreatedAt = item.CreatedAt
    };

    /// <summary>
    /// Title, role and company keep their local values only when the server sends null. Status and
    /// CreatedAt are always replaced, so a missing status becomes Draft.
    /// </summary>
    private static void ApplySummary(InterviewSession target, ApiSessionSummary source)
    {
        target.Title = source.Title ?? target.Title;
        target.TargetRole = source.TargetRole ?? source.Role ?? target.TargetRole;
        target.Company = source.Company ?? target.Company;
        // An unknown or missing session type keeps the current type.
        target.SessionType = ParseEnum(source.SessionType, target.SessionType);
        target.Status = ParseStatus(source.Status);
        target.CreatedAt = source.CreatedAt;
    }

    /// <summary>
    /// The value is trimmed and lower-cased first, so " InProgress " matches "inprogress" and
    /// becomes Ongoing; null, empty or any unlisted string falls through to Draft.
    /// </summary>
    private static InterviewSessionStatus ParseStatus(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "completed" or "ended" => InterviewSessionStatus.Ended,
        "inprogress" or "ongoing" => InterviewSessionStatus.Ongoing,
        "connecting" => InterviewSessionStatus.Connecting,
        "paused" => InterviewSessionStatus.Paused,
        "failed" => InterviewSessionStatus.Failed,
        "ready" => InterviewSessionStatus.Ready,
        _ => InterviewSessionStatus.Draft
    };

    /// <summary>
    /// Ended is sent as "Completed"; every other status is sent by its enum name.
    /// </summary>
    private static string ToApiStatus(InterviewSessionStatus status)
        => status == InterviewSessionStatus.Ended ? "Completed" : status.ToString();

    /// <summary>
    /// Parsing ignores case; a null or unparseable value returns the fallback.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum
        => Enum.TryParse<TEnum>(value, true, out var parsed) ? parsed : fallback;
}

public sealed class ApiSessionListResponse
{
    public List<ApiSessionSummary> Items { get; set; } = [];
}

/// <summary>
/// Base wire shape for listed sessions and for the PUT response; ApiSessionDetails extends it with
/// transcript and questions.
/// </summary>
public class ApiSessionSummary
{
    public Guid Id { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// Both Role and TargetRole are read, and the mappings prefer TargetRole.
    /// </summary>
    public string? Role { get; set; }
    public string? TargetRole { get; set; }
    public string? Company { get; set; }
    public string? SessionType { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class ApiSessionDetails : ApiSessionSummary
{
    public List<ApiTranscriptItem>? Transcript { get; set; }
    public List<ApiQuestionItem>? Questions { get; set; }
}

public sealed class ApiTranscriptItem
{
    public Guid Id { get; set; }
    public int Sequence { get; set; }
    public string? Speaker { get; set; }
    public string? Text { get; set; }
    /// <summary>
    /// Defaults to true, so a transcript item that omits the flag counts as final.
    /// </summary>
    public bool IsFinal { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class ApiQuestionItem
{
    public Guid Id { get; set; }
    public string? Question { get; set; }
    public string? Answer { get; set; }
    public string? Source { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// Body of the draft PUT; its defaults are the enum names Interview, Draft and Concise.
/// </summary>
public sealed class ApiSaveSessionRequest
{
    public string Title { get; set; } = "";
    public string SessionType { get; set; } = nameof(InterviewSessionType.Interview);
    public string Status { get; set; } = nameof(InterviewSessionStatus.Draft);
    public string Company { get; set; } = "";
    public string TargetRole { get; set; } = "";
    public string JobPostingUrl { get; set; } = "";
    public string JobDescription { get; set; } = "";
    public Guid? ResumeId { get; set; }
    public List<Guid> DocumentIds { get; set; } = [];
    public string ResponseLanguage { get; set; } = "English";
    public string ModelName { get; set; } = "";
    public string AnswerStyle { get; set; } = nameof(Core.Models.AnswerStyle.Concise);
    public string AiInstructions { get; set; } = "";
    public bool AutoGenerateAnswers { get; set; }
    public bool SaveTranscript { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
}
