/*
 * One answer produced during a session, tied to it by SessionId.
 */
namespace InterviewPractice.Core.Models;

public sealed class GeneratedAnswer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
    public string Question { get; set; } = "";
    public string Answer { get; set; } = "";
    public AnswerSource Source { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Shows CreatedAt in local time with the current culture's short time pattern.
    /// </summary>
    public string CreatedAtText => CreatedAt.ToLocalTime().ToString("t");
}
