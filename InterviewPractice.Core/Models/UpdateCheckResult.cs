/*
 * Outcome of an update check: a version, optional latest and minimum required versions, whether
 * updating is required, a download URL and a message.
 */
namespace InterviewPractice.Core.Models;

public sealed class UpdateCheckResult
{
    public bool IsRequired { get; init; }
    public string? MinimumRequiredVersion { get; init; }
    public required string Version { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public UpdateStatus Status { get; init; }
    public string Message { get; init; } = "";
}
