using InterviewPractice.Core.Interfaces;

namespace InterviewPractice.Core.Models;

/// <summary>
/// The models the app runs on, in the order they should be shown.
///
/// The first is the default.
/// </summary>
public static class AiModelCatalog
{
    public const string AnthropicBaseUrl = "https://api.anthropic.com";
    public const string GroqBaseUrl = "https://api.groq.com/openai/v1";

    /// <summary>The model used when nothing has been chosen. The first catalog entry.</summary>
    public static AiModelOption Default => BuiltIn[0];

    /// <summary>
    /// A catalog over the built-in models plus anything the user has stored (models the
    /// app does not ship with).
    /// </summary>
    public static IAiModelCatalog Create(IEnumerable<AiModelOption>? additional = null)
        => new Registry(Merge(additional));

    /// <summary>
    /// Built-ins always win: a stored entry with an existing id is dropped, and entries with no id
    /// or base URL are skipped.
    /// </summary>
    private static IReadOnlyList<AiModelOption> Merge(IEnumerable<AiModelOption>? additional)
    {
        if (additional == null)
        {
            return BuiltIn;
        }

        var merged = new List<AiModelOption>(BuiltIn);
        foreach (var option in additional)
        {
            if (string.IsNullOrWhiteSpace(option.ModelId) || string.IsNullOrWhiteSpace(option.BaseUrl))
            {
                continue;
            }

            // Compared after trimming and ignoring case, so "Claude-X " counts as a duplicate of
            // "claude-x".
            if (merged.Any(existing => existing.ModelId.Equals(option.ModelId.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Trimmed here so later Find and host checks see clean values; a blank display name
            // falls back to the id.
            merged.Add(option with
            {
                DisplayName = string.IsNullOrWhiteSpace(option.DisplayName) ? option.ModelId.Trim() : option.DisplayName.Trim(),
                ModelId = option.ModelId.Trim(),
                BaseUrl = option.BaseUrl.Trim()
            });
        }

        return merged;
    }

    /// <summary>
    /// Order matters: index 0 is Default, and the picker shows them in this order.
    /// </summary>
    public static IReadOnlyList<AiModelOption> BuiltIn { get; } =
    [
        new("Claude Haiku 4.5", "claude-haiku-4-5-20251001", AiProvider.Anthropic, AnthropicBaseUrl),
        new("Groq — GPT-OSS 120B", "openai/gpt-oss-120b", AiProvider.Groq, GroqBaseUrl)
    ];

    /// <summary>
    /// Lookup over a fixed, merged model list; it holds no mutable state.
    /// </summary>
    private sealed class Registry : IAiModelCatalog
    {
        private readonly IReadOnlyList<AiModelOption> _models;

        public Registry(IReadOnlyList<AiModelOption> models)
        {
            _models = models;
        }

        public IReadOnlyList<AiModelOption> Models => _models;

        public AiModelOption? Find(string? modelId)
        {
            if (string.IsNullOrWhiteSpace(modelId))
            {
                return null;
            }

            return _models.FirstOrDefault(option =>
                option.ModelId.Equals(modelId.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The saved model is always present in the returned list, appended last when it is not a
        /// catalog entry.
        /// </summary>
        public ModelChoices Choices(string? modelId, string? savedBaseUrl)
        {
            var selected = Select(modelId, savedBaseUrl);

            if (_models.Any(option => option.ModelId.Equals(selected.ModelId, StringComparison.OrdinalIgnoreCase)))
            {
                return new ModelChoices(_models, selected);
            }

            // A hand-edited or older value that is not one of the options. The page shows
            // it, selected, so opening settings and saving does not rewrite it.
            return new ModelChoices(_models.Append(selected).ToArray(), selected);
        }

        /// <summary>
        /// Decides provider, URL and caching from the saved model and URL, with the saved URL kept
        /// when it belongs to the same service.
        /// </summary>
        public AiModelEndpoint Describe(string? modelId, string? savedBaseUrl)
        {
            var option = Find(modelId);
            if (option == null)
            {
                // Not in the catalog: a model stored from before, or typed in by hand.
                return Legacy(modelId, savedBaseUrl, keepClaudeOnAnthropic: true);
            }

            // A blank saved URL means use the catalog URL; a same-family URL is kept so custom
            // paths survive.
            if (string.IsNullOrWhiteSpace(savedBaseUrl) || SameFamily(option.BaseUrl, savedBaseUrl))
            {
                // The catalog decides — or the connection is one this provider uses
                // reached on another path, such as Anthropic's OpenAI-compatible endpoint.
                var baseUrl = string.IsNullOrWhiteSpace(savedBaseUrl) ? option.BaseUrl : savedBaseUrl.Trim();
                return FromKnown(option, baseUrl);
            }

            // For example, a Claude model saved with an OpenAI-compatible proxy URL goes to that
            // proxy as OpenAI-compatible.
            if (option.Provider == AiProvider.Anthropic)
            {
                // An Anthropic model on a connection of another service is sent through
                // that connection.
                return Legacy(option.ModelId, savedBaseUrl, keepClaudeOnAnthropic: false);
            }

            // Any other known model goes back to its own service.
            return FromKnown(option, option.BaseUrl);
        }

        /// <summary>
        /// A session model equal to the settings model goes through Describe, so the saved base URL
        /// still applies.
        /// </summary>
        public AiModelEndpoint ForSession(string? settingsModel, string? settingsBaseUrl, string? sessionModel)
        {
            var model = string.IsNullOrWhiteSpace(sessionModel) ? settingsModel : sessionModel.Trim();
            if (string.IsNullOrWhiteSpace(model))
            {
                return Describe(settingsModel, settingsBaseUrl);
            }

            var option = Find(model);
            // Compared trimmed and case-insensitively, so "Model" and "model " count as the same
            // choice.
            var differsFromSettings = !string.Equals(model, settingsModel?.Trim(), StringComparison.OrdinalIgnoreCase);

            // A catalog model the user picked for this session runs on its own service.
            if (option != null && differsFromSettings)
            {
                return FromKnown(option, option.BaseUrl);
            }

            return Describe(model, settingsBaseUrl);
        }

        /// <summary>
        /// Order: catalog hit, then the default for an empty id, then a preserved entry for an
        /// unknown id.
        /// </summary>
        private AiModelOption Select(string? modelId, string? savedBaseUrl)
        {
            var option = Find(modelId);
            if (option != null)
            {
                return option;
            }

            if (string.IsNullOrWhiteSpace(modelId))
            {
                return AiModelCatalog.Default;
            }

            return Preserve(modelId.Trim(), savedBaseUrl);
        }

        private static AiModelOption Preserve(string modelId, string? savedBaseUrl)
        {
            // Unknown ids starting with "claude" are assumed to be Anthropic models at the native
            // URL.
            if (modelId.StartsWith("claude", StringComparison.OrdinalIgnoreCase))
            {
                return new AiModelOption(modelId, modelId, AiProvider.Anthropic, AnthropicBaseUrl) { IsPreserved = true };
            }

            var endpoint = Legacy(modelId, savedBaseUrl, keepClaudeOnAnthropic: false);
            return new AiModelOption(modelId, modelId, endpoint.Provider, endpoint.BaseUrl) { IsPreserved = true };
        }

        /// <summary>
        /// Guesses the provider from the id and the URL host. keepClaudeOnAnthropic forces Claude
        /// ids to the native Anthropic URL.
        /// </summary>
        private static AiModelEndpoint Legacy(string? modelId, string? savedBaseUrl, bool keepClaudeOnAnthropic)
        {
            var id = string.IsNullOrWhiteSpace(modelId) ? AiModelCatalog.Default.ModelId : modelId.Trim();

            if (keepClaudeOnAnthropic && id.StartsWith("claude", StringComparison.OrdinalIgnoreCase))
            {
                return new AiModelEndpoint(AnthropicBaseUrl, id, AiProvider.Anthropic, UsesPromptCaching: true);
            }

            // With no saved URL, the Anthropic URL is assumed.
            var baseUrl = string.IsNullOrWhiteSpace(savedBaseUrl) ? AnthropicBaseUrl : savedBaseUrl.Trim();
            if (HostContains(baseUrl, "groq.com"))
            {
                return new AiModelEndpoint(baseUrl, id, AiProvider.Groq, UsesPromptCaching: false);
            }

            if (HostContains(baseUrl, "anthropic.com"))
            {
                return new AiModelEndpoint(baseUrl, id, AiProvider.Anthropic, UsesPromptCaching: true);
            }

            // Any unrecognised host is treated as a generic OpenAI-compatible service without
            // prompt caching.
            return new AiModelEndpoint(baseUrl, id, AiProvider.OpenAiCompatible, UsesPromptCaching: false);
        }

        /// <summary>
        /// Prompt caching is turned on only for Anthropic models.
        /// </summary>
        private static AiModelEndpoint FromKnown(AiModelOption option, string baseUrl)
            => new(baseUrl.Trim(), option.ModelId, option.Provider, option.Provider == AiProvider.Anthropic);

        /// <summary>
        /// A URL that does not parse is never the same family, so Describe sends the model to its
        /// catalog URL instead.
        /// </summary>
        private static bool SameFamily(string catalogUrl, string savedUrl)
        {
            if (!TryHost(catalogUrl, out var catalogHost) || !TryHost(savedUrl, out var savedHost))
            {
                return false;
            }

            if (catalogHost.Equals(savedHost, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The same service reached another way. Anthropic offers an OpenAI-compatible
            // endpoint alongside its native one, for example.
            var catalogFamily = Family(catalogHost);
            return catalogFamily != null && catalogFamily == Family(savedHost);
        }

        private static string? Family(string host)
        {
            if (host.Contains("anthropic.com", StringComparison.OrdinalIgnoreCase))
            {
                return "anthropic";
            }

            if (host.Contains("groq.com", StringComparison.OrdinalIgnoreCase))
            {
                return "groq";
            }

            return null;
        }

        /// <summary>
        /// Substring match on the host, so subdomains such as "eu.api.groq.com" count.
        /// </summary>
        private static bool HostContains(string baseUrl, string host)
            => TryHost(baseUrl, out var actual) && actual.Contains(host, StringComparison.OrdinalIgnoreCase);

        private static bool TryHost(string baseUrl, out string host)
        {
            // Set first because an out parameter must be assigned on every path.
            host = "";

            if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            host = uri.Host;
            return true;
        }
    }
}
