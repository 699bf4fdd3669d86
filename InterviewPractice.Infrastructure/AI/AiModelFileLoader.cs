using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.AI;

/// <summary>
/// Reads model dropdown entries from ai-models.json. A missing file is normal,
/// and an invalid entry is skipped with its file left untouched.
/// </summary>
public static class AiModelFileLoader
{
    public static IReadOnlyList<AiModelOption> Load(string path, ILogger logger)
    {
        // A missing file yields an empty list with no warning. Only a file that exists but cannot
        // be read or parsed is logged.
        if (!File.Exists(path)) return [];
        try
        {
            // A JSON null literal gives an empty list. A read or syntax error drops the whole
            // file, not just the bad entries.
            var entries = JsonSerializer.Deserialize<List<AiModelFileEntry?>>(
                File.ReadAllText(path), JsonDefaults.Options) ?? [];
            var options = new List<AiModelOption>();
            foreach (var entry in entries)
            {
                // A null element is an invalid entry like any other, skipped on its own.
                if (entry is null || !TryCreate(entry, out var option))
                {
                    logger.LogWarning(
                        "Skipped an ai-models.json entry because its model id, provider, or base URL is invalid.");
                    continue;
                }

                options.Add(option);
            }

            return options;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "ai-models.json could not be read. Built-in models will be used.");
            return [];
        }
    }

    /// <summary>
    /// An entry needs a non-blank model id, a provider name of AiProvider in any letter case, and
    /// an absolute http or https base URL. Enum.TryParse also accepts a numeric provider string.
    /// The display name falls back to the trimmed model id.
    /// </summary>
    private static bool TryCreate(AiModelFileEntry entry, [NotNullWhen(true)] out AiModelOption? option)
    {
        option = null;
        // Configuration is written for hand editing, so the provider is matched
        // case-insensitively instead of failing on a lower-case "openai".
        if (!string.IsNullOrWhiteSpace(entry.ModelId)
            && !string.IsNullOrWhiteSpace(entry.BaseUrl)
            && Enum.TryParse<AiProvider>(entry.Provider, ignoreCase: true, out var provider)
            && Uri.TryCreate(entry.BaseUrl.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            var modelId = entry.ModelId.Trim();
            option = new AiModelOption(
                string.IsNullOrWhiteSpace(entry.DisplayName) ? modelId : entry.DisplayName.Trim(),
                modelId,
                provider,
                entry.BaseUrl.Trim());
            return true;
        }

        return false;
    }

    /// <summary>One ai-models.json object.</summary>
    private sealed class AiModelFileEntry
    {
        public string? DisplayName { get; set; }

        public string? ModelId { get; set; }

        public string? Provider { get; set; }

        public string? BaseUrl { get; set; }
    }
}
