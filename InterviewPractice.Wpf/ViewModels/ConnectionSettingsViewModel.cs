/*
 * Backs a settings screen that edits the AI base URL and model, along with UI preferences. Load
 * reads both stores and asks the catalog for model choices that match the saved model and URL,
 * then fills the bound properties. Save writes the values back and applies the capture setting to
 * the window. Choosing a model replaces BaseUrl with that model's URL, except while Load is
 * assigning it, which _applyingModel guards. Until Load runs, the properties hold their field
 * defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class ConnectionSettingsViewModel : ViewModelBase
{
    private readonly IAiSettingsStore _settings;
    private readonly IAiModelCatalog _catalog;
    private readonly IUiPreferencesStore _preferences;
    private readonly IShellNavigator _navigator;
    /// <summary>
    /// While true, OnSelectedModelChanged leaves BaseUrl alone, so Load can restore a saved custom
    /// URL instead of the model's default.
    /// </summary>
    private bool _applyingModel;

    public string CaptureDisclaimer { get; } =
        "Excluding this window from screen capture depends on the capture API and has not been verified for every meeting product.";

    [ObservableProperty]
    private IReadOnlyList<AiModelOption> _models = Array.Empty<AiModelOption>();

    [ObservableProperty]
    private string _baseUrl = "";

    [ObservableProperty]
    private AiModelOption _selectedModel = AiModelCatalog.Default;

    [ObservableProperty]
    private string _dashboardUrl = "";

    [ObservableProperty]
    private bool _excludeFromCapture;

    [ObservableProperty]
    private string _cursorHideShortcut = "Ctrl+Shift+X";

    public ConnectionSettingsViewModel(
        IAiSettingsStore settings,
        IAiModelCatalog catalog,
        IUiPreferencesStore preferences,
        IShellNavigator navigator,
        ILogger<ConnectionSettingsViewModel> logger)
        : base(logger)
    {
        _settings = settings;
        _catalog = catalog;
        _preferences = preferences;
        // Starting list; Load replaces it with choices built from the saved model and URL.
        Models = catalog.Models;
        _navigator = navigator;
    }

    public void Load()
    {
        var settings = _settings.Load();
        var choices = _catalog.Choices(settings.Model, settings.BaseUrl);
        _applyingModel = true;
        Models = choices.Options;
        SelectedModel = choices.Selected;
        _applyingModel = false;
        // A blank saved URL falls back to the selected model's URL; otherwise the saved value is
        // used, trimmed.
        BaseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl)
            ? choices.Selected.BaseUrl
            : settings.BaseUrl.Trim();

        var preferences = _preferences.Load();
        DashboardUrl = preferences.DashboardUrl ?? "";
        ExcludeFromCapture = preferences.ExcludeFromCapture;
        CursorHideShortcut = preferences.CursorHideShortcut;
        SetStatus();
    }

    partial void OnSelectedModelChanged(AiModelOption value)
    {
        if (_applyingModel)
        {
            return;
        }

        // When the user picks a model, any typed URL is replaced with that model's URL.
        BaseUrl = value.BaseUrl;
    }

    [RelayCommand]
    private void Save()
    {
        // The stored object is loaded first, so fields this screen doesn't edit keep their loaded
        // values when saved.
        var settings = _settings.Load();
        // This is the same fallback as in Load, so a blank field saves the model's URL.
        settings.BaseUrl = string.IsNullOrWhiteSpace(BaseUrl) ? SelectedModel.BaseUrl : BaseUrl.Trim();
        settings.Model = SelectedModel.ModelId;
        _settings.Save(settings);

        var preferences = _preferences.Load();
        preferences.DashboardUrl = string.IsNullOrWhiteSpace(DashboardUrl) ? null : DashboardUrl.Trim();
        preferences.ExcludeFromCapture = ExcludeFromCapture;
        preferences.CursorHideShortcut = CursorHideShortcut;
        _preferences.Save(preferences);
        // Reading the shortcut back after saving makes the field show the value the store now
        // holds.
        CursorHideShortcut = _preferences.Load().CursorHideShortcut;
        // Applies the capture choice to the window now, without waiting for the next load.
        WindowCaptureExclusion.Apply(ExcludeFromCapture);
        SetStatus("Settings saved.");
    }

    [RelayCommand]
    private void Back()
    {
        _navigator.CloseOverlay();
    }
}
