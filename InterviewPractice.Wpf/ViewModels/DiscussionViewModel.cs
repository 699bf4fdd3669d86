/*
 * Runs a discussion page where meeting speech heard by the transcriber and typed questions both
 * feed a single-slot queue, and an answer loop asks the coach for a study answer to each and
 * records it as a turn in a session. Starting listening creates the session before audio starts,
 * while stopping or leaving ends the session if it has turns and deletes it otherwise. Transcriber
 * events reach the bound properties only through Ui.Run. Heard lines go into a rolling history of
 * at most 48 entries, and only the last configured count of them is shown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class DiscussionViewModel : ViewModelBase, INavigationAware
{
    private readonly IInterviewCoach _coach;
    private readonly IProfileRepository _profiles;
    private readonly ISessionRepository _sessions;
    private readonly IMeetingAudioTranscriber _meetingAudio;
    private readonly IUiPreferencesStore _preferences;
    /// <summary>
    /// Holds the session for the current listening run; while it is null, answers are still shown
    /// but no turns are stored.
    /// </summary>
    private Guid? _sessionId;
    /// <summary>
    /// Holds only the newest waiting question, so a new one replaces a question the loop has not
    /// picked up yet.
    /// </summary>
    private string? _queuedQuestion;
    /// <summary>
    /// Compared after Normalize, so the same question heard again is not answered twice in a row.
    /// </summary>
    private string? _lastAnsweredQuestion;
    /// <summary>
    /// Flag set to 0 or 1 through Interlocked so that only one answer loop runs at a time.
    /// </summary>
    private int _answerLoopRunning;
    private readonly List<string> _transcriptHistory = [];
    private int _transcriptLimit = 6;

    public IReadOnlyList<CategoryOption> Categories { get; } = CategoryCatalog.All;
    public ObservableCollection<string> TranscriptLines { get; } = [];
    [ObservableProperty] private CategoryOption _selectedCategory = null!;
    [ObservableProperty] private bool _isListening;
    [ObservableProperty] private string _hearingText = string.Empty;
    [ObservableProperty] private string _currentQuestion = string.Empty;
    [ObservableProperty] private string _currentAnswer = string.Empty;
    [ObservableProperty] private string _explanation = string.Empty;
    [ObservableProperty] private bool _hasAnswer;
    [ObservableProperty] private string _discussText = string.Empty;
    public string ListenLabel => IsListening ? "Stop listening" : "Start listening";

    partial void OnIsListeningChanged(bool value) => OnPropertyChanged(nameof(ListenLabel));

    public DiscussionViewModel(
        IInterviewCoach coach,
        IProfileRepository profiles,
        ISessionRepository sessions,
        IMeetingAudioTranscriber meetingAudio,
        IUiPreferencesStore preferences,
        ILogger<DiscussionViewModel> logger)
        : base(logger)
    {
        _coach = coach;
        _profiles = profiles;
        _sessions = sessions;
        _meetingAudio = meetingAudio;
        _preferences = preferences;
        // ShowTranscriptLines re-reads and clamps the stored preference each time it runs, so this
        // value is refreshed on every redraw.
        _transcriptLimit = preferences.Load().TranscriptLineCount;
        SelectedCategory = Categories[0];
        _meetingAudio.TextRecognized += (_, text) => Ui.Run(() => OnFinalText(text));
        _meetingAudio.SpeechDetected += (_, active) => Ui.Run(() =>
        {
            // Speech events that arrive after listening has ended do not bring the hearing hint
            // back.
            if (IsListening)
            {
                HearingText = active ? "Hearing meeting audio..." : string.Empty;
            }
        });
        _meetingAudio.ListeningStopped += OnListeningStopped;
    }

    public async Task OnNavigatedFromAsync()
    {
        // Leaving ends the discussion as Stop listening does, so its session is saved or removed
        // rather than left open in History; a failed save does not keep the user on this page.
        try { await StopAndSaveAsync(); }
        catch (Exception exception) { Logger.LogWarning(exception, "Discussion could not be saved on leaving."); }
    }

    [RelayCommand]
    private async Task ToggleListeningAsync()
    {
        // While audio is running, the same command acts as Stop and ends the session.
        if (_meetingAudio.IsListening)
        {
            await StopAndSaveAsync();
            return;
        }
        try
        {
            // The session is created before audio starts so that answered turns have a session to
            // join, and any failure below deletes it again in the catch.
            var session = await _sessions.CreateAsync(
                SessionMode.Discussion,
                SelectedCategory.Category,
                $"{SelectedCategory.Name} discussion · {DateTime.Now:g}");
            _sessionId = session.Id;
            // This is checked again after the awaited create, and throwing sends control to the
            // catch, which removes the session just made.
            if (_meetingAudio.IsListening)
            {
                throw new InterviewPracticeException("Meeting audio is already in use by another session.");
            }
            IsListening = true;
            SetStatus("Preparing meeting audio...");
            await _meetingAudio.StartAsync(new Progress<string>(message => Ui.Run(() => SetStatus(message))));
            // The flag follows the transcriber's real state, since StartAsync may return without
            // it listening.
            IsListening = _meetingAudio.IsListening;
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Discussion listening could not start.");
            if (_sessionId is { } id)
            {
                await _sessions.DeleteAsync(id);
                _sessionId = null;
            }
            IsListening = false;
            SetStatus(exception.Message, true);
        }
    }

    private void OnFinalText(string text)
    {
        // Text arriving while not listening is dropped, even if the transcriber still raises
        // events.
        if (!IsListening || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var value = text.Trim();
        if (value.Length == 0)
        {
            return;
        }
        HearingText = string.Empty;
        _transcriptHistory.Add(value);
        // Keeps the history capped, so adding a 49th line drops the oldest.
        while (_transcriptHistory.Count > 48)
        {
            _transcriptHistory.RemoveAt(0);
        }
        ShowTranscriptLines();
        var question = QuestionDetector.FindQuestion(value);
        if (question is null)
        {
            SetStatus("Heard speech. Waiting for a question.");
            return;
        }
        // A repeat of the last answered question is ignored here, before it can replace a
        // different question that is already waiting.
        if (string.Equals(Normalize(question), Normalize(_lastAnsweredQuestion), StringComparison.Ordinal))
        {
            return;
        }
        _queuedQuestion = question;
        // If a loop is already running this call returns at once, and the running loop picks the
        // question up from the slot.
        _ = AnswerQueuedAsync();
    }

    /// <summary>A typed question goes through the same queue as a question heard in the meeting.</summary>
    [RelayCommand(CanExecute = nameof(CanSubmitDiscuss))]
    private void SubmitDiscuss()
    {
        // This overwrites any heard question still waiting, and the loop then skips it if it
        // equals the last answer.
        _queuedQuestion = DiscussText.Trim();
        DiscussText = string.Empty;
        _ = AnswerQueuedAsync();
    }

    private bool CanSubmitDiscuss() => !string.IsNullOrWhiteSpace(DiscussText);

    partial void OnDiscussTextChanged(string value) => SubmitDiscussCommand.NotifyCanExecuteChanged();

    public void ApplyTranscriptLimit(int lineCount)
    {
        _transcriptLimit = Math.Clamp(lineCount, UiPreferences.MinimumTranscriptLines, UiPreferences.MaximumTranscriptLines);
        ShowTranscriptLines();
    }

    private void ShowTranscriptLines()
    {
        _transcriptLimit = Math.Clamp(
            _preferences.Load().TranscriptLineCount,
            UiPreferences.MinimumTranscriptLines,
            UiPreferences.MaximumTranscriptLines);
        TranscriptLines.Clear();
        foreach (var line in _transcriptHistory.TakeLast(_transcriptLimit))
        {
            TranscriptLines.Add(line);
        }
    }

    private async Task AnswerQueuedAsync()
    {
        // The first caller takes the flag and later callers leave, relying on the running loop to
        // read the slot.
        if (Interlocked.CompareExchange(ref _answerLoopRunning, 1, 0) != 0)
        {
            return;
        }
        try
        {
            while (true)
            {
                // The slot is taken and cleared in one step, so a question queued during the
                // awaits below is handled on the next pass.
                var question = Interlocked.Exchange(ref _queuedQuestion, null);
                if (string.IsNullOrWhiteSpace(question))
                {
                    break;
                }
                // Catches a typed question that matches the last answer, since typed questions
                // skip the check in OnFinalText.
                if (string.Equals(Normalize(question), Normalize(_lastAnsweredQuestion), StringComparison.Ordinal))
                {
                    continue;
                }
                IsBusy = true;
                CurrentQuestion = question;
                SetStatus("Generating an answer...");
                try
                {
                    var prompt = await _profiles.GetPromptAsync();
                    var resume = await _profiles.GetResumeAsync();
                    var answer = await _coach.StudyAnswerAsync(new CoachRequest
                    {
                        Prompt = prompt,
                        ResumeText = resume?.ExtractedText,
                        Category = SelectedCategory.Category
                    }, question);
                    CurrentAnswer = answer.Answer;
                    Explanation = answer.Explanation;
                    HasAnswer = true;
                    // This is recorded only after the coach succeeds, so a question that failed
                    // can be asked again.
                    _lastAnsweredQuestion = question;
                    await SaveTurnAsync(question, answer);
                    SetStatus("Answer ready.");
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(exception, "Discussion answer failed.");
                    SetStatus(exception.Message, true);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _answerLoopRunning, 0);
            // A question queued after the loop's last empty read but before the flag was cleared
            // would otherwise sit unanswered, so the loop is restarted.
            if (!string.IsNullOrWhiteSpace(_queuedQuestion))
            {
                _ = AnswerQueuedAsync();
            }
        }
    }

    private async Task SaveTurnAsync(string question, PracticeAnswer answer)
    {
        if (_sessionId is not { } id)
        {
            return;
        }
        // UserAnswer stays empty and Score stays null because the answer comes from the coach, and
        // the explanation doubles as the feedback summary.
        await _sessions.AddTurnAsync(new SessionTurn
        {
            Id = Guid.NewGuid(),
            SessionId = id,
            Question = question,
            UserAnswer = string.Empty,
            FeedbackSummary = answer.Explanation,
            ImprovedAnswer = answer.Answer,
            Details = FeedbackFormatter.FormatStudyDetails(answer),
            Score = null,
            CreatedAt = DateTimeOffset.UtcNow
        });
    }

    private async Task StopAndSaveAsync()
    {
        // Audio stops first so no new turn starts while the session is being judged.
        StopListening();
        if (_sessionId is not { } sessionId)
        {
            return;
        }
        var session = await _sessions.GetAsync(sessionId);
        // A session with no turns, or one that can no longer be found, is deleted so empty
        // discussions never show up in History.
        if (session is null || session.Turns.Count == 0)
        {
            await _sessions.DeleteAsync(sessionId);
            SetStatus(
                "Listening stopped. Nothing was saved because no question was answered.");
        }
        else
        {
            await _sessions.EndAsync(sessionId);
            SetStatus("Discussion saved in History.");
        }
        // Cleared after either branch so a later start creates a fresh session.
        _sessionId = null;
    }

    private void StopListening()
    {
        // The transcriber is only told to stop when it reports that it is listening.
        if (_meetingAudio.IsListening)
        {
            _meetingAudio.Stop();
        }
        IsListening = false;
        HearingText = string.Empty;
    }

    private void OnListeningStopped(object? sender, string message)
    {
        Ui.Run(() =>
        {
            // The message is shown as an error only when the page still thought it was listening,
            // so a stop the page asked for leaves the status alone.
            var wasListening = IsListening;
            IsListening = _meetingAudio.IsListening;
            // This raises ListenLabel even when IsListening keeps its value, since the changed
            // hook only fires on an actual change.
            OnPropertyChanged(nameof(ListenLabel));
            if (wasListening && !string.IsNullOrWhiteSpace(message))
            {
                SetStatus(message, true);
            }
        });
    }

    private static string Normalize(string? value)
    {
        // For example, both "What is DI?" and " what is di" become "whatisdi", and null or
        // whitespace becomes empty.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
