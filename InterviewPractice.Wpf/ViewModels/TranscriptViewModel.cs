/*
 * Loads one saved session by id into two lists for the page: transcript segments ordered by
 * Sequence and answers ordered by CreatedAt. The work runs under RunBusyAsync, so a failure
 * becomes the page's status line.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

/// <summary>A past interview: what was said and the answers given, read from the session store.</summary>
public sealed partial class TranscriptViewModel(
    IInterviewSessionRepository sessions,
    IShellNavigator navigator,
    ILogger<TranscriptViewModel> logger) : ViewModelBase(logger)
{
    [ObservableProperty] private InterviewSession? _session;

    public ObservableCollection<TranscriptSegment> Segments { get; } = [];
    public ObservableCollection<GeneratedAnswer> Answers { get; } = [];

    public Task LoadAsync(Guid sessionId) => RunBusyAsync(async cancellationToken =>
    {
        // The lists are cleared first, so a missing or failed session leaves them empty instead of
        // showing the previous session's rows.
        Segments.Clear();
        Answers.Clear();
        // A null result becomes an InterviewPracticeException, whose message RunBusyAsync shows as
        // it is.
        Session = await sessions.GetAsync(sessionId, cancellationToken)
            ?? throw new InterviewPracticeException("This session could not be found. It may have been removed.");
        foreach (var segment in Session.Segments.OrderBy(segment => segment.Sequence)) Segments.Add(segment);
        foreach (var answer in Session.Answers.OrderBy(answer => answer.CreatedAt)) Answers.Add(answer);
        // Passing null clears any earlier status when there is something to show.
        SetStatus(Segments.Count == 0 && Answers.Count == 0 ? "Nothing was saved for this session." : null);
    }, nameof(LoadAsync));

    [RelayCommand]
    private void Back() => navigator.ShowHistory();
}
