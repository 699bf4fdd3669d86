/*
 * Describes one audio capture source for a picker; an unavailable source keeps its name with "
 * (unavailable)" added for display.
 */
namespace InterviewPractice.Core.Models;

public sealed class AudioSourceOption
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public AudioSourceKind Kind { get; init; }
    public bool IsAvailable { get; init; }

    public string DisplayName => IsAvailable ? Name : $"{Name} (unavailable)";
}
