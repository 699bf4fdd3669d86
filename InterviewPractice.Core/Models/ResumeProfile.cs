/*
 * Text extracted from a resume file, with a flag for whether that text was truncated.
 */
namespace InterviewPractice.Core.Models;

public sealed class ResumeProfile
{
    public required string FileName { get; init; }
    public required string ExtractedText { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public bool WasTruncated { get; init; }
}
