/*
 * Backs the settings screen for the AI connection. Each navigation reloads the saved settings
 * through the catalog's model choices. Save and Test both validate the fields, which throws on bad
 * input, and then write them to the settings store. Test also calls the AI client after the save.
 * The `_applyingModel` flag decides whether a change of model also replaces the base URL.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase, INavigationAware
{
    private readonly IAiSettingsStore _settingsStore;
    private readonly IAiModelCatalog _catalog;
    private readonly IAiClient _aiClient;
    private readonly AppPaths _paths;
    /// <summary>
    /// True only while ApplySavedModel sets the model list and selection, so OnSelectedModelChanged
    /// leaves BaseUrl alone during a load.
    /// </summary>
    private bool _applyingModel;

    public SettingsViewModel(
        IAiSettingsStore settingsStore,
        IAiModelCatalog catalog,
        IAiClient aiClient,
        AppPaths paths,
        ILogger<SettingsViewModel> logger)
        : base(logger)
    {
        _settingsStore = settingsStore;
        _catalog = catalog;
        _aiClient = aiClient;
        _paths = paths;
        Models = catalog.Models;
    }

    [ObservableProperty]
    private IReadOnlyList<AiModelOption> _models = Array.Empty<AiModelOption>();

    [ObservableProperty]
    private string _baseUrl = "https://api.anthropic.com";

    [ObservableProperty]
    private AiModelOption _selectedModel = AiModelCatalog.Default;

    /// <summary>
    /// Kept as text so the box can hold any input; it is only parsed and range-checked in
    /// SaveSettings.
    /// </summary>
    [ObservableProperty]
    private string _timeoutSeconds = "90";

    [ObservableProperty]
    private bool _useJsonResponseFormat;

    public string DataFolder => _paths.Root;

    public Task OnNavigatedToAsync()
    {
        Load();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SaveAsync() => RunBusyAsync(_ => { SaveSettings(); SetStatus("Settings saved.", false); return Task.CompletedTask; });

    [RelayCommand]
    private Task TestAsync() => RunBusyAsync(async cancellationToken =>
    {
        // Saving first means invalid fields throw before any connection attempt is made.
        SaveSettings();
        SetStatus("Checking the AI connection…", false);
        await _aiClient.TestConnectionAsync(cancellationToken);
        SetStatus("Connected successfully.", false);
    });

    [RelayCommand]
    private void OpenDataFolder()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = _paths.Root,
            UseShellExecute = true
        });
    }

    private void Load()
    {
        var settings = _settingsStore.Load();
        ApplySavedModel(settings.Model, settings.BaseUrl);
        TimeoutSeconds = settings.TimeoutSeconds.ToString();
        UseJsonResponseFormat = settings.UseJsonResponseFormat;
        SetStatus("AI and speech services are configured automatically through your account.", false);
    }

    private void SaveSettings()
    {
        if (!Uri.TryCreate(BaseUrl.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InterviewPracticeException("Enter an absolute http or https base URL.");
        }
        if (SelectedModel is null || string.IsNullOrWhiteSpace(SelectedModel.ModelId))
        {
            throw new InterviewPracticeException("Select a model.");
        }
        // Both bounds are inclusive, so 10 and 180 are saved, while "9", "181" or "abc" throw.
        if (!int.TryParse(TimeoutSeconds, out var timeout) || timeout is < 10 or > 180)
        {
            throw new InterviewPracticeException("Enter a timeout from 10 to 180 seconds.");
        }

        _settingsStore.Save(new AiConnectionSettings
        {
            BaseUrl = BaseUrl.Trim(),
            Model = SelectedModel.ModelId,
            TimeoutSeconds = timeout,
            UseJsonResponseFormat = UseJsonResponseFormat
        });
    }

    private void ApplySavedModel(string modelId, string? baseUrl)
    {
        var choices = _catalog.Choices(modelId, baseUrl);
        _applyingModel = true;
        Models = choices.Options;
        SelectedModel = choices.Selected;
        _applyingModel = false;
        // This runs after the flag is cleared. A saved non-blank base URL wins over the model's
        // default; a blank one falls back to the selected option's BaseUrl.
        BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? choices.Selected.BaseUrl : baseUrl.Trim();
    }

    partial void OnSelectedModelChanged(AiModelOption value)
    {
        if (_applyingModel)
        {
            return;
        }

        // A model the user picks replaces whatever base URL was typed with that option's own URL.
        BaseUrl = value.BaseUrl;
    }
}
