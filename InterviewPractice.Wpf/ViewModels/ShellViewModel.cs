using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using InterviewPractice.Infrastructure.Api;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IShellNavigator
{
    private readonly IServiceProvider _services;
    private readonly IAuthenticationService _auth;
    private readonly IUiPreferencesStore _preferencesStore;
    private readonly IUpdateService _updates;
    private object? _overlayReturn;
    private readonly DispatcherTimer _versionTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _checkingVersion;
    private bool _hasSignedInThisRun;
    private bool _applyingAppearance;

    [ObservableProperty] private bool _isApplicationBlocked = true;
    [ObservableProperty] private string _blockingMessage = "Checking your application version. Please wait...";

    [ObservableProperty] private object? _currentViewModel;
    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private string? _updateDownloadUrl;
    [ObservableProperty] private bool _isMenuOpen;
    [ObservableProperty] private bool _isCollapsed;
    [ObservableProperty] private double _opacity;
    [ObservableProperty] private AppTheme _theme;
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _version = "";
    [ObservableProperty] private string _menuMessage = "";
    [ObservableProperty] private string _menuSection = "Look";
    [ObservableProperty] private string _cursorHideShortcut = "Ctrl+Shift+X";

    /// <summary>Keyboard shortcuts for the assistant window (Look / Guide).</summary>
    public IReadOnlyList<ShortcutGuideItem> ShortcutGuide { get; private set; } =
        BuildShortcutGuide("Ctrl+Shift+X");

    [ObservableProperty] private int _transcriptLineCount = 6;
    [ObservableProperty] private string _backgroundColor = "#000000";
    [ObservableProperty] private string _textColor = "#FFFFFF";
    public IReadOnlyList<string> BackgroundSwatches { get; } =
        ["#000000", "#0B1220", "#111827", "#1E1B4B", "#172554", "#FFFFFF"];
    public IReadOnlyList<string> TextSwatches { get; } =
        ["#F8FAFC", "#FFFFFF", "#FDE68A", "#0F172A", "#111827", "#1D4ED8"];
    public string CaptureDisclaimer { get; } =
        "This window tries to stay hidden from screen capture. Some meeting apps may still show the full display.";
    [ObservableProperty] private string _updateMessage = "";

    public ShellViewModel(
        IServiceProvider services,
        IAuthenticationService auth,
        IUiPreferencesStore preferencesStore,
        IUpdateService updates,
        ApiTokenStore tokens,
        RequiredUpdateNotifier requiredUpdates,
        ILogger<ShellViewModel> logger) : base(logger)
    {
        _services = services;
        _auth = auth;
        _preferencesStore = preferencesStore;
        _updates = updates;
        tokens.SessionInvalidated += OnSessionInvalidated;
        // Raised outside the UI thread's control, so the work is marshalled onto the dispatcher
        // before it touches bound properties. A fresh check follows so the version and download
        // link shown are current.
        requiredUpdates.UpdateRequired += () => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            BlockApplication("Your application must be updated before you can continue.");
            _ = LoadVersionAsync();
        });
        _versionTimer.Tick += async (_, _) => await LoadVersionAsync();
        var preferences = preferencesStore.Load();
        _opacity = preferences.Opacity;
        _theme = preferences.Theme;
        _transcriptLineCount = preferences.TranscriptLineCount;
        _backgroundColor = preferences.BackgroundColor;
        _textColor = preferences.TextColor;
    }

    private void OnSessionInvalidated(string message)
    {
        // Sign-in is shown first so that the message goes to the new sign-in view. ShowSignIn does
        // nothing while blocked, and then the message is dropped.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ShowSignIn();
            (CurrentViewModel as SignInViewModel)?.ShowMessage(message);
        });
    }

    public bool IsSessionBar => ActiveSession is not null;
    public ActiveSessionViewModel? ActiveSession => CurrentViewModel as ActiveSessionViewModel;

    public void Initialize()
    {
        // Loaded a second time after the constructor so capture exclusion can be forced on and
        // values clamped. This copy is applied but not saved here.
        var preferences = _preferencesStore.Load();
        preferences.ExcludeFromCapture = true;
        preferences.Clamp();
        // Assigned under the guard so that loading the stored values on startup neither saves them
        // back nor flips the theme to Custom.
        _applyingAppearance = true;
        Opacity = preferences.Opacity;
        Theme = preferences.Theme;
        TranscriptLineCount = preferences.TranscriptLineCount;
        BackgroundColor = preferences.BackgroundColor;
        TextColor = preferences.TextColor;
        _applyingAppearance = false;

        AppAppearance.Watch(_preferencesStore.Load);
        AppAppearance.Apply(preferences);

        ShowSignIn();
        _ = LoadVersionAsync();
        _versionTimer.Start();
    }

    /// <summary>
    /// False while an interview is running so it cannot be closed accidentally, also while an
    /// overlay is open over it.
    /// </summary>
    public bool CanClose => CurrentViewModel is not ActiveSessionViewModel { BlocksClose: true }
        && _overlayReturn is not ActiveSessionViewModel { BlocksClose: true };

    public void ShowSignIn()
    {
        // Every navigation is a no-op while blocked. Starting the app blocked means nothing is
        // shown until the first version check passes.
        if (IsApplicationBlocked) return;
        Email = "";
        IsMenuOpen = false;
        var vm = _services.GetRequiredService<SignInViewModel>();
        vm.Reset();
        CurrentViewModel = vm;
    }

    public void ShowHistory()
    {
        if (IsApplicationBlocked) return;
        _overlayReturn = null;
        IsMenuOpen = false;
        var vm = _services.GetRequiredService<HistoryViewModel>();
        CurrentViewModel = vm;
        _ = vm.RefreshCommand.ExecuteAsync(null);
    }

    public void ShowSetup(InterviewSession? session = null)
    {
        if (IsApplicationBlocked) return;
        IsMenuOpen = false;
        var vm = _services.GetRequiredService<SessionSetupViewModel>();
        CurrentViewModel = vm;
        vm.LoadAsync(session);
    }

    public void ShowActive(InterviewSession session)
    {
        if (IsApplicationBlocked) return;
        IsMenuOpen = false;
        var vm = _services.GetRequiredService<ActiveSessionViewModel>();
        CurrentViewModel = vm;
        vm.Start(session);
    }

    public void ShowTranscript(Guid sessionId)
    {
        if (IsApplicationBlocked) return;
        IsMenuOpen = false;
        var vm = _services.GetRequiredService<TranscriptViewModel>();
        CurrentViewModel = vm;
        vm.LoadAsync(sessionId);
    }

    public void ShowCredits() => ShowOverlay(_services.GetRequiredService<CreditsViewModel>());

    public void ShowSettings()
    {
        if (IsApplicationBlocked) return;
        var vm = _services.GetRequiredService<ConnectionSettingsViewModel>();
        vm.Load();
        ShowOverlay(vm);
    }

    public void CloseOverlay()
    {
        if (IsApplicationBlocked) return;
        IsMenuOpen = false;
        if (_overlayReturn is not null)
        {
            CurrentViewModel = _overlayReturn;
            _overlayReturn = null;
            return;
        }
        // When no screen under the overlay was remembered, for example after ShowHistory cleared
        // it, closing falls back to history.
        ShowHistory();
    }

    /// <summary>The practice pages, opened on Home; they need a signed-in account.</summary>
    [RelayCommand]
    private async Task OpenPracticeAsync()
    {
        if (IsApplicationBlocked) return;
        if (_auth.GetCurrentUser() is null)
        {
            ShowSignIn();
            return;
        }

        // The practice pages replace the interview's screen, which would then be lost.
        if (!CanClose)
        {
            MenuMessage = "Please end the interview session before opening the practice pages.";
            return;
        }

        IsMenuOpen = false;
        _overlayReturn = null;
        var practice = _services.GetRequiredService<MainViewModel>();
        CurrentViewModel = practice;
        await practice.InitializeAsync();
    }

    [RelayCommand] private void OpenCredits() => ShowCredits();
    [RelayCommand] private void OpenSettings() => ShowSettings();
    [RelayCommand] private void ToggleMenu() => ToggleMenuSection("Look");
    [RelayCommand] private void OpenGuide() => ToggleMenuSection("Guide");

    [RelayCommand]
    private void ShowMenuSection(string section)
    {
        // Any value other than "Guide" maps to "Look", so the section is always one of the two.
        MenuSection = section == "Guide" ? "Guide" : "Look";
        RefreshShortcutGuide();
        IsMenuOpen = true;
    }

    [RelayCommand]
    private void HideWindow()
    {
        IsMenuOpen = false;
        IsCollapsed = true;
    }

    private void ToggleMenuSection(string section)
    {
        // Choosing the section that is already open closes the menu; choosing the other section
        // switches to it and leaves the menu open.
        if (IsMenuOpen && string.Equals(MenuSection, section, StringComparison.Ordinal))
        {
            IsMenuOpen = false;
            return;
        }

        MenuSection = section;
        RefreshShortcutGuide();
        IsMenuOpen = true;
    }

    private void RefreshShortcutGuide()
    {
        var prefs = _preferencesStore.Load();
        // The shortcut is re-read each time the menu opens, so the guide shows the current setting
        // and not the "Ctrl+Shift+X" default set at construction.
        CursorHideShortcut = CursorHideChord.Parse(prefs.CursorHideShortcut).Text;
        ShortcutGuide = BuildShortcutGuide(CursorHideShortcut);
        OnPropertyChanged(nameof(ShortcutGuide));
    }

    private static IReadOnlyList<ShortcutGuideItem> BuildShortcutGuide(string hidePointerShortcut) =>
    [
        new("Ctrl+Enter", "Answer", "Generate an answer from the live discussion or chat text."),
        new("Ctrl+Shift+Enter", "Screenshot", "Capture the screen and analyze the visible question."),
        new("Ctrl+Shift+Space", "Chat", "Open the chat box so you can type a question."),
        new("Ctrl+\u2190 / Ctrl+\u2192", "Answer history", "Move between previously generated answers."),
        new("Ctrl+\u2191 / Ctrl+\u2193", "Scroll answer", "Scroll the open answer panel up or down."),
        new("Ctrl+Shift+Arrow", "Snap window", "Move the assistant to a screen edge or corner."),
        new("Ctrl+Q", "Hide window", "Hide the assistant from your screen."),
        new("Ctrl+W", "Show window", "Bring the assistant back after hiding it."),
        new(hidePointerShortcut, "Hide pointer", "Hold to keep the pointer on your screen and hide it from shared video."),
        new("Esc", "Close menu", "Close the Look / Guide panel."),
    ];

    [RelayCommand]
    private void RestoreWindow() => IsCollapsed = false;

    [RelayCommand]
    private void ChooseTheme(string theme)
    {
        if (!Enum.TryParse<AppTheme>(theme, out var parsed)) return;
        Theme = parsed;
    }

    [RelayCommand]
    private void ChooseBackground(string color)
    {
        if (!ThemeColor.TryNormalize(color, out var normalized)) return;
        BackgroundColor = normalized;
    }

    [RelayCommand]
    private void ChooseTextColor(string color)
    {
        if (!ThemeColor.TryNormalize(color, out var normalized)) return;
        TextColor = normalized;
    }

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        await LoadVersionAsync();
    }

    [RelayCommand]
    private void OpenUpdate()
    {
        // Only absolute https links are passed to the shell. Any other value falls through to the
        // message below.
        if (!string.IsNullOrWhiteSpace(UpdateDownloadUrl)
            && Uri.TryCreate(UpdateDownloadUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps)
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Could not open the update download link.");
                MenuMessage = "Could not open your browser. Download the latest installer from the MelneNix website.";
                if (IsApplicationBlocked) BlockingMessage = MenuMessage;
                return;
            }
        }

        MenuMessage = "Download link is not available. Select Retry version check or visit the MelneNix website.";
        if (IsApplicationBlocked) BlockingMessage = MenuMessage;
    }
    [RelayCommand]
    public void OpenDashboard()
    {
        var uri = _auth.GetDashboardUri();
        if (uri is null)
        {
            MenuMessage = "We could not open MelneNix in your browser. Try again in a moment.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Could not open the dashboard link.");
            MenuMessage = "We could not open MelneNix in your browser. Try again in a moment.";
        }
    }

    [RelayCommand]
    private void SignOut()
    {
        // Sign-out is refused while a session blocks closing, so a running interview is not torn
        // down by signing out.
        if (!CanClose)
        {
            MenuMessage = "Please end the interview session before signing out.";
            return;
        }

        _auth.SignOut();
        ShowSignIn();
    }

    partial void OnTranscriptLineCountChanged(int value) => PersistAppearance();
    partial void OnBackgroundColorChanged(string value)
    {
        // Picking a colour switches to the Custom theme. That assignment saves through
        // OnThemeChanged, and PersistAppearance below then returns early because it runs under the
        // guard.
        if (_applyingAppearance) return;
        Theme = AppTheme.Custom;
        PersistAppearance();
    }

    partial void OnTextColorChanged(string value)
    {
        if (_applyingAppearance) return;
        Theme = AppTheme.Custom;
        PersistAppearance();
    }

    /// <summary>Save every visible look control immediately, including theme selections.</summary>
    private void PersistAppearance()
    {
        if (_applyingAppearance) return;
        _applyingAppearance = true;
        try
        {
            // Custom theme needs readable ink; otherwise light-on-light backgrounds hide transcript text.
            if (Theme == AppTheme.Custom
                && ThemeColor.TryNormalize(BackgroundColor, out var bg)
                && ThemeColor.TryNormalize(TextColor, out var ink)
                && ThemeColor.Contrast(ink, bg) < 3)
            {
                TextColor = ThemeColor.ContrastingInk(bg);
            }

            var preferences = _preferencesStore.Load();
            preferences.Opacity = Opacity;
            preferences.Theme = Theme;
            preferences.TranscriptLineCount = TranscriptLineCount;
            preferences.BackgroundColor = BackgroundColor;
            preferences.TextColor = TextColor;
            _preferencesStore.Save(preferences);

            var saved = _preferencesStore.Load();
            Opacity = saved.Opacity;
            Theme = saved.Theme;
            TranscriptLineCount = saved.TranscriptLineCount;
            BackgroundColor = saved.BackgroundColor;
            TextColor = saved.TextColor;
            AppAppearance.Apply(saved);

            ActiveSession?.ApplyTranscriptLimit();
            if ((CurrentViewModel as MainViewModel)?.CurrentViewModel is DiscussionViewModel discussion)
            {
                discussion.ApplyTranscriptLimit(saved.TranscriptLineCount);
            }
        }
        finally
        {
            _applyingAppearance = false;
        }
    }

    partial void OnCurrentViewModelChanged(object? value)
    {
        Logger.LogInformation("Desktop view changed. View={View}", value?.GetType().Name ?? "none");
        OnPropertyChanged(nameof(IsSessionBar));
        OnPropertyChanged(nameof(ActiveSession));
    }

    partial void OnOpacityChanged(double value) => PersistAppearance();
    partial void OnThemeChanged(AppTheme value) => PersistAppearance();

    /// <summary>
    /// Remember the screen under the overlay only if it is not itself an overlay. Going from
    /// Credits to Settings then still returns to the original screen, not to Credits.
    /// </summary>
    private void ShowOverlay(object viewModel)
    {
        if (IsApplicationBlocked) return;
        IsMenuOpen = false;
        if (CurrentViewModel is not CreditsViewModel and not ConnectionSettingsViewModel)
        {
            _overlayReturn = CurrentViewModel;
        }
        CurrentViewModel = viewModel;
    }

    /// <summary>
    /// Single-flight guard: the one-minute timer, the Retry command and the required-update event
    /// can all call this, and a check already in progress makes later calls return at once instead
    /// of queueing. The flag is reset in finally, so a thrown check never leaves the guard stuck.
    /// </summary>
    private async Task LoadVersionAsync()
    {
        if (_checkingVersion) return;
        _checkingVersion = true;
        try
        {
            var result = await _updates.CheckAsync(CancellationToken.None);
            ApplyUpdateResult(result);

            // Only a successful check unblocks the app. NotConfigured or CheckFailed results, a required
            // update, or an exception all keep or put the app in the blocked state, so an
            // unreachable version service locks the window rather than letting it run.
            switch (result.Status)
            {
                case UpdateStatus.NotConfigured:
                case UpdateStatus.CheckFailed:
                    BlockApplication("We could not verify the supported application version. Check your connection and select Retry. " + result.Message);
                    return;
                default:
                    if (result.IsRequired)
                    {
                        BlockApplication(result.Message);
                        return;
                    }

                    IsApplicationBlocked = false;
                    // After startup the view is still null because ShowSignIn refused while
                    // blocked, and BlockApplication also clears the view; this restores sign-in
                    // once the version is confirmed. An existing view is left as it is.
                    if (CurrentViewModel is null) ShowSignIn();
                    return;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Application version verification failed.");
            BlockApplication("We could not verify the supported application version. Check your connection and select Retry.");
        }
        finally
        {
            _checkingVersion = false;
        }
    }

    /// <summary>
    /// Blocking stops any running session, including one hidden behind an overlay through
    /// _overlayReturn, then drops both views so nothing can be navigated back to until a later
    /// check unblocks.
    /// </summary>
    private void BlockApplication(string message)
    {
        var wasBlocked = IsApplicationBlocked;
        IsApplicationBlocked = true;
        BlockingMessage = message;
        IsMenuOpen = false;
        // Expand only on the transition into blocked, so repeated block calls from the timer do
        // not keep re-expanding a window the user collapsed while the block message was showing.
        if (!wasBlocked) IsCollapsed = false;
        if ((ActiveSession ?? _overlayReturn as ActiveSessionViewModel) is { } activeSession)
            activeSession.StopForRequiredUpdate();
        CurrentViewModel = null;
        _overlayReturn = null;
    }

    [RelayCommand]
    private void ExitForUpdate() => Application.Current.Shutdown();

    public void DismissStartupUpdateNotice()
    {
        _hasSignedInThisRun = true;
        IsUpdateAvailable = false;
        UpdateMessage = "";
    }

    private void ApplyUpdateResult(UpdateCheckResult result)
    {
        Version = result.Version;
        // The optional-update notice shows only before the user dismisses it during this run, and
        // never for required updates, which block instead.
        IsUpdateAvailable = !_hasSignedInThisRun
            && !result.IsRequired
            && result.Status == UpdateStatus.UpdateAvailable;
        UpdateMessage = IsUpdateAvailable ? result.Message : "";
        // The download link is kept when a check returns a status other than UpdateAvailable or
        // UpToDate, so CheckFailed or NotConfigured results do not erase a link already found.
        if (result.Status == UpdateStatus.UpdateAvailable)
        {
            UpdateDownloadUrl = result.DownloadUrl;
            return;
        }
        if (result.Status == UpdateStatus.UpToDate)
        {
            UpdateDownloadUrl = null;
        }
    }
}
