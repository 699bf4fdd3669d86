/*
 * Lists the signed-in learner's sessions and reloads whenever the search text or sort choice
 * changes. A chosen session is routed to setup, the active practice surface or its transcript.
 * RefreshAsync is the single loader: it asks the repository for up to ten of the user's sessions,
 * replaces the bound collection and sets the two empty-state flags. A shared request counter lets
 * only the newest reload apply its results, errors or busy flag, so an earlier reload that
 * finishes later is dropped.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Wpf.Services;

namespace InterviewPractice.Wpf.ViewModels;

/// <summary>
/// Loads the current signed-in learner's own sessions with optional search
/// and sorting.  Draft and ready sessions open their setup, ended sessions
/// open their transcript, while ongoing sessions open the active practice surface.
/// </summary>
public sealed partial class HistoryViewModel : ViewModelBase
{
    private readonly IAuthenticationService _auth;
    private readonly IInterviewSessionRepository _sessions;
    private readonly IShellNavigator _navigator;

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private SortChoice _selectedSort;

    [ObservableProperty]
    private bool _hasNoSessions;

    [ObservableProperty]
    private bool _hasNoMatches;

    /// <summary>
    /// Incremented once per reload. A load applies its outcome only if its own number still
    /// matches; for example, request 3 finishing after request 4 has started returns without
    /// touching Sessions.
    /// </summary>
    private int _refresh;

    public ObservableCollection<InterviewSession> Sessions { get; } = new();

    public IReadOnlyList<SortChoice> SortChoices { get; } =
    [
        new(SessionSort.Status, "Status"),
        new(SessionSort.Newest, "Newest first"),
        new(SessionSort.Oldest, "Oldest first"),
        new(SessionSort.TitleAscending, "Title A–Z"),
        new(SessionSort.TitleDescending, "Title Z–A")
    ];

    public HistoryViewModel(
        IAuthenticationService auth,
        IInterviewSessionRepository sessions,
        IShellNavigator navigator,
        ILogger<HistoryViewModel> logger)
        : base(logger)
    {
        _auth = auth;
        _sessions = sessions;
        _navigator = navigator;
        // Newest first is the default. Assigning the backing field directly does not raise
        // OnSelectedSortChanged, so construction starts no reload.
        _selectedSort = SortChoices[1];
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var user = _auth.GetCurrentUser();
        // With no signed-in user the page goes to sign-in, loads nothing and leaves the counter
        // unchanged.
        if (user is null) { _navigator.ShowSignIn(); return; }
        var request = Interlocked.Increment(ref _refresh);
        try
        {
            IsBusy = true;
            SetStatus(null);
            var sessions = await _sessions.ListAsync(new SessionQuery
            {
                OwnerUserId = user.Id,
                Search = Search,
                Sort = SelectedSort.Sort,
                // Drafts are listed too: they reopen their setup from here.
                ActiveOrEndedOnly = false,
                Limit = 10
            });
            // A newer reload has started since this one, so its results are stale and discarded.
            if (request != _refresh) return;
            Sessions.Clear();
            foreach (var session in sessions) Sessions.Add(session);
            var hasSearch = !string.IsNullOrWhiteSpace(Search);
            // An empty list with search text means nothing matched, and an empty list without
            // search text means the learner has no sessions. Both flags stay false when anything
            // is listed.
            HasNoMatches = Sessions.Count == 0 && hasSearch;
            HasNoSessions = Sessions.Count == 0 && !hasSearch;
        }
        catch (Exception ex)
        {
            // A stale failure is ignored just like stale results.
            if (request != _refresh) return;
            Logger.LogWarning(ex, "Session history could not be loaded.");
            // Domain exceptions show their own message through FriendlyError, and any other
            // exception shows a generic retry message.
            SetStatus(ex is InterviewPracticeException domain
                ? FriendlyError(domain.Message)
                : "We could not load your sessions. Please try again.", true);
            // Clearing both flags keeps an empty-state message from appearing next to the error.
            HasNoMatches = false;
            HasNoSessions = false;
        }
        finally { if (request == _refresh) IsBusy = false; }
    }

    [RelayCommand]
    private void Create() => _navigator.ShowSetup();

    [RelayCommand]
    private void OpenDashboard() => _navigator.OpenDashboard();

    [RelayCommand]
    private void OpenTranscript(InterviewSession? session)
    {
        if (session is not null) _navigator.ShowTranscript(session.Id);
    }

    [RelayCommand]
    private void OpenDetails(InterviewSession? session)
    {
        if (session is null) return;
        if (session.Status is InterviewSessionStatus.Draft or InterviewSessionStatus.Ready)
        {
            _navigator.ShowSetup(session);
            return;
        }
        if (session.IsOngoing) _navigator.ShowActive(session);
        else _navigator.ShowTranscript(session.Id);
    }

    /// <summary>
    /// Every change of Search or SelectedSort starts a reload without awaiting it; the request
    /// counter sorts out overlapping runs.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = RefreshCommand.ExecuteAsync(null);
    partial void OnSelectedSortChanged(SortChoice value) => _ =
        RefreshCommand.ExecuteAsync(null);
}

/// <summary>
/// Pairs a repository sort order with the label shown for it.
/// </summary>
public sealed record SortChoice(SessionSort Sort, string Label);
