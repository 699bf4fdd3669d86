/*
 * One stored piece of a session transcript, ordered within its session by Sequence.
 */
namespace InterviewPractice.Core.Models;

public sealed class TranscriptSegment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
    public int Sequence { get; set; }
    /// <summary>
    /// Speaker defaults to "Microphone", and a new segment defaults to final.
    /// </summary>
    public string Speaker { get; set; } = "Microphone";
    public string Text { get; set; } = "";
    public bool IsFinal { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string CreatedAtText => CreatedAt.ToLocalTime().ToString("t");
}
