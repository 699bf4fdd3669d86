/*
 * Reads and writes the AI connection settings as JSON at AppPaths.SettingsPath. Load fills in a
 * blank model and base URL and limits the timeout. A missing or unreadable file yields a new
 * AiConnectionSettings. Save writes through AtomicFile.
 */
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;

namespace InterviewPractice.Infrastructure.Configuration;

public sealed class JsonAiSettingsStore : IAiSettingsStore
{
    private readonly AppPaths _paths;
    private readonly ILogger<JsonAiSettingsStore> _logger;

    public JsonAiSettingsStore(AppPaths paths, ILogger<JsonAiSettingsStore> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public AiConnectionSettings Load()
    {
        if (!File.Exists(_paths.SettingsPath)) return new AiConnectionSettings();

        try
        {
            // A literal null in the file deserializes to null and is replaced with new settings.
            var settings = JsonSerializer.Deserialize<AiConnectionSettings>(File.ReadAllText(_paths.SettingsPath), JsonDefaults.Options)
                           ?? new AiConnectionSettings();
            if (string.IsNullOrWhiteSpace(settings.Model)) settings.Model = AiModelCatalog.Default.ModelId;
            // Must run after the model fill-in, because the base URL is looked up for that model.
            if (string.IsNullOrWhiteSpace(settings.BaseUrl)) settings.BaseUrl = AiModelCatalog.Create().Describe(settings.Model, null).BaseUrl;
            // Keeps the timeout between 10 and 180 seconds: 5 becomes 10 and 300 becomes 180.
            settings.TimeoutSeconds = Math.Clamp(settings.TimeoutSeconds, 10, 180);
            return settings;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AI settings could not be read. Defaults will be used.");
            return new AiConnectionSettings();
        }
    }

    public void Save(AiConnectionSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonDefaults.Options);
        AtomicFile.WriteText(_paths.SettingsPath, json);
    }
}
