namespace InterviewPractice.Core.Models;

/// <summary>
/// CoachingHint is added to the prompt for questions in this category.
/// </summary>
public sealed class CategoryOption
{
    public required InterviewCategory Category { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    /// <summary>Extra guidance for the AI matching this category's focus area.</summary>
    public required string CoachingHint { get; init; }
}
