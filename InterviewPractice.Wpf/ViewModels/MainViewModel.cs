/*
 * Hosts the shell: it builds a fixed rail of eight pages, each bound to an injected page view
 * model, and swaps CurrentViewModel as navigation happens. Rail clicks arrive through the Navigate
 * command, while key-based requests come through AppNavigator, which gets GoToAsync as its
 * callback; both paths end in NavigateAsync. That method notifies the outgoing page, updates the
 * selection flags, shows the new page and then notifies it, logging failures rather than throwing
 * them. InitializeAsync lands the shell on the dashboard.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Wpf.Services;

namespace InterviewPractice.Wpf.ViewModels;

/// <summary>
/// The shell ViewModel: owns the navigation rail and the current page,
/// and handles the page switches requested through <see cref="AppNavigator"/>.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Null until the first navigation, so the first page switch calls no OnNavigatedFromAsync.
    /// </summary>
    private NavigationItem? _currentItem;

    [ObservableProperty]
    private object? _currentViewModel;

    public IReadOnlyList<NavigationItem> NavigationItems { get; }

    public MainViewModel(
        AppNavigator navigator,
        ILogger<MainViewModel> logger,
        DashboardViewModel dashboard,
        ResumeViewModel resume,
        PromptViewModel prompt,
        MockInterviewViewModel mockInterview,
        PracticeViewModel practice,
        DiscussionViewModel discussion,
        HistoryViewModel history,
        SettingsViewModel settings)
    {
        _logger = logger;
        NavigationItems =
        [
            new() { Key = NavigationKeys.Dashboard, Title = "Home", Icon = "\uE80F", ViewModel = dashboard },
            new() { Key = NavigationKeys.Resume, Title = "Resume", Icon = "\uE8A5", ViewModel = resume },
            new() { Key = NavigationKeys.Prompt, Title = "Prompt", Icon = "\uE70F", ViewModel = prompt },
            new() { Key = NavigationKeys.Mock, Title = "Mock interview", Icon = "\uE720", ViewModel = mockInterview },
            new() { Key = NavigationKeys.Practice, Title = "Study a question", Icon = "\uE8BD", ViewModel = practice },
            new() { Key = NavigationKeys.Discussion, Title = "Discussion", Icon = "\uE8F2", ViewModel = discussion },
            new() { Key = NavigationKeys.History, Title = "History", Icon = "\uE81C", ViewModel = history },
            new() { Key = NavigationKeys.Settings, Title = "Settings", Icon = "\uE713", ViewModel = settings }
        ];
        // From here on, AppNavigator requests by key run through GoToAsync, which relies on the
        // rail built above.
        navigator.Attach(GoToAsync);
    }

    public async Task InitializeAsync() => await GoToAsync(NavigationKeys.Dashboard);

    [RelayCommand]
    private Task Navigate(NavigationItem? item) =>
        item is null ? Task.CompletedTask : NavigateAsync(item);

    /// <summary>
    /// First throws for an unknown key before NavigateAsync's try block runs, so that exception
    /// reaches the caller instead of being logged.
    /// </summary>
    private Task GoToAsync(string key) =>
        NavigateAsync(NavigationItems.First(navigation => navigation.Key == key));

    private async Task NavigateAsync(NavigationItem item)
    {
        try
        {
            // Re-selecting the current page skips OnNavigatedFromAsync but still calls
            // OnNavigatedToAsync below.
            if (_currentItem?.ViewModel is INavigationAware leaving
                && leaving != item.ViewModel)
            {
                await leaving.OnNavigatedFromAsync();
            }

            // Exactly one rail item ends up selected.
            foreach (var navigation in NavigationItems) navigation.IsSelected = navigation == item;
            _currentItem = item;
            // The page is shown before OnNavigatedToAsync runs, so its loading happens after it
            // appears.
            CurrentViewModel = item.ViewModel;
            if (item.ViewModel is INavigationAware entering)
            {
                await entering.OnNavigatedToAsync();
            }
        }
        catch (Exception ex)
        {
            // A failure in either hook is only logged. If the leaving hook throws, the selection
            // and the current page stay unchanged.
            _logger.LogError(ex, "Navigation to {Page} failed.", item.Key);
        }
    }
}
