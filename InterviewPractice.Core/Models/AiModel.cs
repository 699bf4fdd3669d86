/*
 * Plain data records for reaching an AI model: connection settings with defaults, a selectable
 * model option, a resolved endpoint, and a list of options with the current selection.
 */
namespace InterviewPractice.Core.Models;

public sealed class AiConnectionSettings
{
    public string BaseUrl { get; set; } = "https://api.anthropic.com";

    public string Model { get; set; } = "claude-haiku-4-5-20251001";

    public int TimeoutSeconds { get; set; } = 90;

    public bool UseJsonResponseFormat { get; set; }
}

public sealed record AiModelOption(
    string DisplayName,
    string ModelId,
    AiProvider Provider,
    string BaseUrl)
{
    public bool IsPreserved { get; init; }
}

public sealed record AiModelEndpoint(
    string BaseUrl,
    string ModelId,
    AiProvider Provider,
    bool UsesPromptCaching);

/// <summary>
/// Selected is held separately, and nothing here checks that it appears in Options.
/// </summary>
public sealed record ModelChoices(
    IReadOnlyList<AiModelOption> Options,
    AiModelOption Selected);
