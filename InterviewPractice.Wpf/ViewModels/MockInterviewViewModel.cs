/*
 * Runs a mock interview: it creates a session for the chosen category, asks the coach for
 * questions, and evaluates typed or dictated answers, saving each evaluated answer as a turn. Each
 * command runs its work through RunBusyAsync. The CanExecute guards depend on IsBusy,
 * SessionActive, CurrentQuestion and AnswerText, and the change hooks at the end re-query them
 * whenever those values change. Speech callbacks and the ListeningStopped event are marshalled
 * through Ui.Run, which keeps IsListening and AnswerText in step with the recognizer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class MockInterviewViewModel : ViewModelBase, INavigationAware
{
    private readonly IInterviewCoach _coach;
    private readonly IProfileRepository _profiles;
    private readonly ISessionRepository _sessions;
    private readonly ISpeechToTextService _speech;
    /// <summary>
    /// Set as soon as Start creates a session and cleared by End or by a failed Start; Submit and
    /// End use it to know which session to write to.
    /// </summary>
    private Guid? _sessionId;

    public MockInterviewViewModel(
        IInterviewCoach coach,
        IProfileRepository profiles,
        ISessionRepository sessions,
        ISpeechToTextService speech,
        ILogger<MockInterviewViewModel> logger)
        : base(logger)
    {
        _coach = coach;
        _profiles = profiles;
        _sessions = sessions;
        _speech = speech;
        // Indexing requires CategoryCatalog.All to contain at least one entry; an empty catalog
        // makes this line throw.
        SelectedCategory = Categories[0];
        // Lets the view model notice when recognition stops without ToggleMicrophone being called.
        _speech.ListeningStopped += OnListeningStopped;
    }

    public IReadOnlyList<CategoryOption> Categories { get; } = CategoryCatalog.All;

    public ObservableCollection<SessionTurn> Turns { get; } = [];

    [ObservableProperty]
    private CategoryOption _selectedCategory;

    [ObservableProperty]
    private bool _sessionActive;

    [ObservableProperty]
    private string _currentQuestion = string.Empty;

    [ObservableProperty]
    private string _difficulty = string.Empty;

    [ObservableProperty]
    private string _whatItTests = string.Empty;

    [ObservableProperty]
    private string _answerText = string.Empty;

    [ObservableProperty]
    private string _hearingText = string.Empty;

    [ObservableProperty]
    private bool _isListening;

    [ObservableProperty]
    private bool _hasFeedback;

    [ObservableProperty]
    private string _feedbackScore = string.Empty;

    [ObservableProperty]
    private string _feedbackSummary = string.Empty;

    [ObservableProperty]
    private string _improvedAnswer = string.Empty;

    [ObservableProperty]
    private string _followUp = string.Empty;

    /// <summary>
    /// This is a computed property, so it raises no change notification of its own; every change to
    /// IsListening is followed by an explicit notification for it.
    /// </summary>
    public string MicrophoneLabel => IsListening ? "Stop microphone" : "Use microphone";

    public Task OnNavigatedFromAsync()
    {
        // Leaving the page stops dictation, so speech callbacks stop appending to AnswerText while
        // the page is hidden.
        StopMicrophone();
        return Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task StartAsync() => RunBusyAsync(async cancellationToken =>
    {
        StopMicrophone();
        Turns.Clear();
        ClearQuestion();
        SetStatus("Starting a mock interview...");
        // The title combines the category name with the current local time in the general short
        // "g" format.
        var session = await _sessions.CreateAsync(
            SessionMode.MockInterview,
            SelectedCategory.Category,
            $"{SelectedCategory.Name} mock · {DateTime.Now:g}",
            cancellationToken);
        _sessionId = session.Id;
        // If the first question cannot be produced, the new session is deleted and the exception
        // is rethrown. Deletion uses CancellationToken.None so cleanup still runs when
        // cancellation caused the failure.
        try
        {
            await AskQuestionAsync(cancellationToken);
            // Set only once a question exists, so the session commands never enable for an empty
            // session.
            SessionActive = true;
        }
        catch
        {
            await _sessions.DeleteAsync(session.Id, CancellationToken.None);
            _sessionId = null;
            SessionActive = false;
            throw;
        }
    });

    [RelayCommand(CanExecute = nameof(CanAskNext))]
    private Task NextQuestionAsync() => RunBusyAsync(async cancellationToken =>
    {
        StopMicrophone();
        SetStatus("Preparing the next question...");
        await AskQuestionAsync(cancellationToken);
    });

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private Task SubmitAsync() => RunBusyAsync(async cancellationToken =>
    {
        if (_sessionId is not { } sessionId)
        {
            return;
        }

        StopMicrophone();
        SetStatus("Reviewing your answer...");
        // The request is built before any state changes, so the current question is included in
        // PriorQuestions.
        var request = await CreateRequestAsync(cancellationToken);
        var feedback = await _coach.EvaluateAsync(request, CurrentQuestion, AnswerText.Trim(), cancellationToken);
        var turn = new SessionTurn
        {
            Id = Guid.NewGuid(),
            SessionId = sessionId,
            Question = CurrentQuestion,
            UserAnswer = AnswerText.Trim(),
            FeedbackSummary = feedback.Summary,
            ImprovedAnswer = feedback.ImprovedAnswer,
            Details = FeedbackFormatter.FormatDetails(feedback),
            Score = feedback.Score,
            CreatedAt = DateTimeOffset.UtcNow
        };
        // The turn is saved before it is added to Turns, so a failed save leaves the list
        // unchanged. Turns.Count later decides whether End keeps the session.
        await _sessions.AddTurnAsync(turn, cancellationToken);
        Turns.Add(turn);
        FeedbackScore = $"{feedback.Score} / 10";
        FeedbackSummary = feedback.Summary;
        ImprovedAnswer = feedback.ImprovedAnswer;
        FollowUp = feedback.FollowUp;
        HasFeedback = true;
        SetStatus("Feedback is ready. Ask for another question when you want to continue.");
    });

    [RelayCommand(CanExecute = nameof(CanEnd))]
    private Task EndAsync() => RunBusyAsync(async cancellationToken =>
    {
        StopMicrophone();
        if (_sessionId is { } sessionId)
        {
            // A session with no submitted answers is deleted rather than closed.
            if (Turns.Count == 0)
            {
                await _sessions.DeleteAsync(sessionId, cancellationToken);
                SetStatus("Mock interview ended. Nothing was saved because no answers were submitted.");
            }
            else
            {
                await _sessions.EndAsync(sessionId, cancellationToken);
                SetStatus("Mock interview saved. Review it in History.");
            }
        }

        // Reset in every case, including when no session id was held.
        _sessionId = null;
        SessionActive = false;
        ClearQuestion();
    });

    [RelayCommand(CanExecute = nameof(CanUseMicrophone))]
    private void ToggleMicrophone()
    {
        // Checks the service rather than the IsListening property, because recognition may have
        // stopped on its own.
        if (_speech.IsListening)
        {
            StopMicrophone();
            SetStatus("Microphone stopped. Submit the answer when you are ready.");
            return;
        }

        try
        {
            // Final text is appended to AnswerText and clears the interim text, while partial text
            // only replaces HearingText. Both callbacks run through Ui.Run.
            _speech.Start(
                text => Ui.Run(() =>
                {
                    AnswerText = SpeechText.Append(AnswerText, text);
                    HearingText = string.Empty;
                }),
                partial => Ui.Run(() => HearingText = partial));
            IsListening = true;
            OnPropertyChanged(nameof(MicrophoneLabel));
            SetStatus("Listening. Speak your answer, then stop the microphone.");
        }
        catch (Exception exception)
        {
            // A start failure is logged, the flag is reset, and the exception message is shown as
            // an error status.
            Logger.LogWarning(exception, "Microphone could not start.");
            IsListening = false;
            SetStatus(exception.Message, true);
        }
    }

    /// <summary>
    /// Builds the request before resetting any fields, so the question being replaced is still
    /// included in the prior questions sent to the coach.
    /// </summary>
    private async Task AskQuestionAsync(CancellationToken cancellationToken)
    {
        var request = await CreateRequestAsync(cancellationToken);
        var question = await _coach.CreateQuestionAsync(request, cancellationToken);

        CurrentQuestion = question.Question;
        Difficulty = question.Difficulty;
        WhatItTests = question.WhatItTests;
        AnswerText = string.Empty;
        HearingText = string.Empty;
        HasFeedback = false;
        FeedbackScore = string.Empty;
        FeedbackSummary = string.Empty;
        ImprovedAnswer = string.Empty;
        FollowUp = string.Empty;
        SetStatus("Answer out loud or type, then submit for feedback.");
    }

    private async Task<CoachRequest> CreateRequestAsync(CancellationToken cancellationToken)
    {
        var prompt = await _profiles.GetPromptAsync(cancellationToken);
        var resume = await _profiles.GetResumeAsync(cancellationToken);
        // Because CurrentQuestion is appended, the first Start sends [""], since ClearQuestion
        // emptied it. Moving on after submitting question A sends [A, A], and skipping A without
        // submitting sends [A].
        var priorQuestions = Turns.Select(turn => turn.Question)
            .Append(CurrentQuestion)
            .ToArray();

        return new CoachRequest
        {
            Prompt = prompt,
            ResumeText = resume?.ExtractedText,
            Category = SelectedCategory.Category,
            PriorQuestions = priorQuestions
        };
    }

    /// <summary>
    /// Resets the same answer and feedback fields as AskQuestionAsync, plus the question,
    /// difficulty and what-it-tests fields.
    /// </summary>
    private void ClearQuestion()
    {
        CurrentQuestion = string.Empty;
        Difficulty = string.Empty;
        WhatItTests = string.Empty;
        AnswerText = string.Empty;
        HearingText = string.Empty;
        HasFeedback = false;
        FeedbackScore = string.Empty;
        FeedbackSummary = string.Empty;
        ImprovedAnswer = string.Empty;
        FollowUp = string.Empty;
    }

    private void StopMicrophone()
    {
        // Stop is called only while listening, but the local fields are reset either way so the UI
        // ends in a consistent state.
        if (_speech.IsListening)
        {
            _speech.Stop();
        }

        IsListening = false;
        HearingText = string.Empty;
        OnPropertyChanged(nameof(MicrophoneLabel));
    }

    /// <summary>
    /// wasListening is captured before syncing with the service. The message is shown as an error
    /// only when the view model believed it was listening and the message is not blank.
    /// </summary>
    private void OnListeningStopped(object? sender, string message) => Ui.Run(() =>
    {
        var wasListening = IsListening;
        IsListening = _speech.IsListening;
        OnPropertyChanged(nameof(MicrophoneLabel));
        OnCommandsNeedRefresh();
        if (wasListening && !string.IsNullOrWhiteSpace(message))
        {
            SetStatus(message, true);
        }
    });

    /// <summary>
    /// All of these guards require the view model not to be busy. Every guard except CanStart also
    /// requires an active session.
    /// </summary>
    private bool CanStart() => !IsBusy && !SessionActive;
    private bool CanAskNext() => !IsBusy && SessionActive && !string.IsNullOrWhiteSpace(CurrentQuestion);
    private bool CanSubmit() => !IsBusy && SessionActive && !string.IsNullOrWhiteSpace(CurrentQuestion) && !string.IsNullOrWhiteSpace(AnswerText);
    private bool CanEnd() => !IsBusy && SessionActive;
    private bool CanUseMicrophone() => !IsBusy && SessionActive;

    /// <summary>
    /// Re-queries CanExecute for all five commands. It is called from the change hooks below and
    /// from OnListeningStopped.
    /// </summary>
    protected override void OnCommandsNeedRefresh()
    {
        StartCommand.NotifyCanExecuteChanged();
        NextQuestionCommand.NotifyCanExecuteChanged();
        SubmitCommand.NotifyCanExecuteChanged();
        EndCommand.NotifyCanExecuteChanged();
        ToggleMicrophoneCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// SessionActive, CurrentQuestion and AnswerText feed the guards, so a change to any of them
    /// refreshes the commands.
    /// </summary>
    partial void OnSessionActiveChanged(bool value) => OnCommandsNeedRefresh();
    partial void OnCurrentQuestionChanged(string value) => OnCommandsNeedRefresh();
    partial void OnAnswerTextChanged(string value) => OnCommandsNeedRefresh();
    partial void OnIsListeningChanged(bool value) => OnPropertyChanged(nameof(MicrophoneLabel));
}
