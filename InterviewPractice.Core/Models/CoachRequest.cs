/*
 * Input for a coaching request: prompt settings, optional resume text, a category and the
 * questions already asked.
 */
namespace InterviewPractice.Core.Models;

public sealed class CoachRequest
{
    public required PromptSettings Prompt { get; init; }

    public string? ResumeText { get; init; }

    public required InterviewCategory Category { get; init; }

    public IReadOnlyList<string> PriorQuestions { get; init; } = Array.Empty<string>();
}
