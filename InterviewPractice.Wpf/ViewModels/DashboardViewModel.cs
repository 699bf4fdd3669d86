/*
 * Backs the dashboard home page, which reloads the resume status, prompt summary and up to five
 * recent sessions each time it is navigated to. Its commands move to other pages through
 * AppNavigator. The refresh runs inside RunBusyAsync, and its cancellation token is passed to each
 * repository call.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class DashboardViewModel : ViewModelBase, INavigationAware
{
    private readonly IProfileRepository _profiles;
    private readonly ISessionRepository _sessions;
    private readonly AppNavigator _navigator;

    /// <summary>
    /// Cleared and refilled on every refresh instead of being replaced, so bindings to this
    /// instance stay valid.
    /// </summary>
    public ObservableCollection<Core.Models.SessionSummary> RecentSessions { get; } = new();

    [ObservableProperty]
    private string _resumeStatus = "No resume uploaded yet.";

    [ObservableProperty]
    private string _promptSummary = "Default prompt";

    [ObservableProperty]
    private bool _hasRecentSessions;

    public DashboardViewModel(
        IProfileRepository profiles,
        ISessionRepository sessions,
        AppNavigator navigator,
        ILogger<DashboardViewModel> logger)
        : base(logger)
    {
        _profiles = profiles;
        _sessions = sessions;
        _navigator = navigator;
    }

    /// <summary>
    /// Navigation calls this, so the data is refreshed every time the page is shown, not just once.
    /// </summary>
    public Task OnNavigatedToAsync() => RefreshAsync();

    [RelayCommand]
    private Task OpenResume() => _navigator.GoToAsync(NavigationKeys.Resume);

    [RelayCommand]
    private Task OpenPrompt() => _navigator.GoToAsync(NavigationKeys.Prompt);

    [RelayCommand]
    private Task OpenMock() => _navigator.GoToAsync(NavigationKeys.Mock);

    [RelayCommand]
    private Task OpenPractice() => _navigator.GoToAsync(NavigationKeys.Practice);

    [RelayCommand]
    private Task OpenDiscussion() => _navigator.GoToAsync(NavigationKeys.Discussion);

    [RelayCommand]
    private Task OpenHistory() => _navigator.GoToAsync(NavigationKeys.History);

    private Task RefreshAsync()
    {
        return RunBusyAsync(async cancellationToken =>
        {
            var resume = await _profiles.GetResumeAsync(cancellationToken);
            // For example, resume "cv.pdf" with 12345 characters shows "cv.pdf · 12,345
            // characters" under an English culture, because N0 adds group separators.
            ResumeStatus = resume is null
                ? "No resume uploaded yet."
                : $"{resume.FileName} · {resume.ExtractedText.Length:N0} characters";

            var prompt = await _profiles.GetPromptAsync(cancellationToken);
            // Technologies is appended only when not blank; for example, role "Backend Developer"
            // with 5 years and no technologies gives "Backend Developer · 5 years".
            PromptSummary = string.IsNullOrWhiteSpace(prompt.Technologies)
                ? $"{prompt.TargetRole} · {prompt.YearsOfExperience} years"
                : $"{prompt.TargetRole} · {prompt.YearsOfExperience} years · {prompt.Technologies}";

            var sessions = await _sessions.ListAsync(cancellationToken);
            RecentSessions.Clear();
            // Keeps the first five sessions in the order ListAsync returns them.
            foreach (var session in sessions.Take(5))
            {
                RecentSessions.Add(session);
            }

            // This is set after the collection is filled, so it matches the sessions just added,
            // including the empty case.
            HasRecentSessions = RecentSessions.Count > 0;
            SetStatus();
        });
    }
}
