/*
 * Captured speech text with its speaker and whether it is final.
 */
namespace InterviewPractice.Core.Models;

public sealed class TranscriptCaptured
{
    public required string Speaker { get; init; }
    public required string Text { get; init; }
    public bool IsFinal { get; init; }
}
