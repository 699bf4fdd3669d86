/*
 * A stored file by id, with its extracted text and last update time.
 */
namespace InterviewPractice.Core.Models;

public sealed class StoredResource
{
    public Guid Id { get; init; }
    public string FileName { get; init; } = "";
    public string ExtractedText { get; init; } = "";
    public DateTimeOffset UpdatedAt { get; init; }
}
