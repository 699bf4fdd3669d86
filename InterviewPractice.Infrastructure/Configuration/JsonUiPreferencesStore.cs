/*
 * Stores UI preferences as JSON at AppPaths.UiPreferencesPath and clamps them on both load and
 * save. When a save fails with an I/O or access error, the JSON is kept in _sessionPreferences.
 * Load reads that copy ahead of the file, so the changes hold until the process ends, and the next
 * successful save drops the copy.
 */
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;

namespace InterviewPractice.Infrastructure.Configuration;

public sealed class JsonUiPreferencesStore : IUiPreferencesStore
{
    private readonly AppPaths _paths;
    private readonly ILogger<JsonUiPreferencesStore> _logger;
    private string? _sessionPreferences;

    public JsonUiPreferencesStore(AppPaths paths, ILogger<JsonUiPreferencesStore> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public UiPreferences Load()
    {
        // Defaults are returned without reading anything only when there is neither an in-memory
        // copy nor a file.
        if (_sessionPreferences is null && !File.Exists(_paths.UiPreferencesPath)) return new UiPreferences();
        try
        {
            var preferences = JsonSerializer.Deserialize<UiPreferences>(
                _sessionPreferences ?? File.ReadAllText(_paths.UiPreferencesPath), JsonDefaults.Options) ?? new UiPreferences();
            preferences.Clamp();
            return preferences;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UI preferences could not be read. Defaults will be used.");
            return new UiPreferences();
        }
    }

    public void Save(UiPreferences preferences)
    {
        preferences.Clamp();
        var json = JsonSerializer.Serialize(preferences, JsonDefaults.Options);
        // Only IOException and UnauthorizedAccessException are caught; any other exception from
        // the write reaches the caller.
        try
        {
            AtomicFile.WriteText(_paths.UiPreferencesPath, json);
            // Cleared so that Load goes back to reading the file just written.
            _sessionPreferences = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _sessionPreferences = json;
            _logger.LogWarning(ex, "UI preferences could not be saved; changes apply only to this session.");
        }
    }
}
