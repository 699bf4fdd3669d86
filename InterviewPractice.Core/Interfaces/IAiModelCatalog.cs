using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

/// <summary>The set of models the app knows about, and how each one is reached.</summary>
public interface IAiModelCatalog
{
    /// <summary>
    /// Built-in models come first, in display order, then any stored extras.
    /// </summary>
    IReadOnlyList<AiModelOption> Models { get; }

    /// <summary>
    /// Empty or whitespace ids give null; the match is trimmed and case-insensitive.
    /// </summary>
    AiModelOption? Find(string? modelId);

    /// <summary>
    /// The picker contents for a settings page holding these values. Includes a model
    /// that is not in the catalog, so nothing is lost on the way through.
    /// </summary>
    ModelChoices Choices(string? modelId, string? savedBaseUrl);

    /// <summary>How a request for this model should be sent.</summary>
    AiModelEndpoint Describe(string? modelId, string? savedBaseUrl);

    /// <summary>
    /// How a request for a session should be sent. A session may pick its own model;
    /// otherwise the model from settings is used.
    /// </summary>
    AiModelEndpoint ForSession(string? settingsModel, string? settingsBaseUrl, string? sessionModel);
}
