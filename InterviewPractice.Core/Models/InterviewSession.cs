/*
 * Holds one interview session: its owner, job context, chosen documents, answer settings and
 * lifecycle timestamps, plus the transcript segments and generated answers gathered during it. The
 * computed properties turn these values into display text for lists, and CreateTitle builds a
 * default title from the role and the company.
 */
namespace InterviewPractice.Core.Models;

public sealed class InterviewSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string OwnerUserId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Company { get; set; } = "";
    public string TargetRole { get; set; } = "";
    public string JobPostingUrl { get; set; } = "";
    public string JobDescription { get; set; } = "";
    public InterviewSessionType SessionType { get; set; }
    public InterviewSessionStatus Status { get; set; }
    public Guid? ResumeId { get; set; }
    public List<Guid> DocumentIds { get; set; } = [];
    public string ResponseLanguage { get; set; } = "English";

    /// <summary>
    /// The model used in this session. Empty until one is chosen.
    /// </summary>
    public string ModelName { get; set; } = "";
    public string AiInstructions { get; set; } = "";
    public AnswerStyle AnswerStyle { get; set; }
    public bool AutoGenerateAnswers { get; set; }
    public bool SaveTranscript { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public List<TranscriptSegment> Segments { get; set; } = [];
    public List<GeneratedAnswer> Answers { get; set; } = [];

    /// <summary>
    /// Connecting, Ongoing and Paused all count as ongoing; any other status does not.
    /// </summary>
    public bool IsOngoing => Status is InterviewSessionStatus.Connecting or InterviewSessionStatus.Ongoing or InterviewSessionStatus.Paused;
    /// <summary>
    /// Uses StartedAt when it is set and CreatedAt otherwise, shown in local time with the
    /// culture's general short date and time pattern.
    /// </summary>
    public string WhenText => (StartedAt ?? CreatedAt).ToLocalTime().ToString("g");
    public string TypeName => SessionType.ToString();
    public string StatusName => Status.ToString();
    public string CompanyText => string.IsNullOrWhiteSpace(Company) ? "No company" : Company;

    /// <summary>
    /// Both parts are trimmed; role "Analyst" with company "X" gives "Analyst at X", a company
    /// without a role is dropped, and with no role the result is "Interview session".
    /// </summary>
    public static string CreateTitle(string? role, string? company)
    {
        var value = role?.Trim() ?? "";
        var organization = company?.Trim() ?? "";

        if (value.Length > 0 && organization.Length > 0)
        {
            return $"{value} at {organization}";
        }

        return value.Length > 0 ? value : "Interview session";
    }
}
