/*
 * Drives a practice screen where the user types or dictates an interview question, picks a
 * category and asks the coach for a study answer. The answer is shown and then saved as a one-turn
 * session. Generation runs inside the base class's RunBusyAsync wrapper. Command availability is
 * recomputed through OnCommandsNeedRefresh when the question text changes or listening stops.
 * Speech callbacks and the ListeningStopped event reach bound properties only through Ui.Run.
 */
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using InterviewPractice.Wpf.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class PracticeViewModel : ViewModelBase, INavigationAware
{
    private readonly IInterviewCoach _coach;
    private readonly IProfileRepository _profiles;
    private readonly ISessionRepository _sessions;
    private readonly ISpeechToTextService _speech;

    [ObservableProperty] private CategoryOption _selectedCategory;
    [ObservableProperty] private string _questionText = "";
    [ObservableProperty] private string _hearingText = "";
    [ObservableProperty] private bool _isListening;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _studyAnswer = "";
    [ObservableProperty] private string _explanation = "";

    public IReadOnlyList<CategoryOption> Categories { get; } = CategoryCatalog.All;
    public IReadOnlyList<string> KeyPoints { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> FollowUpQuestions { get; private set; } = Array.Empty<string>();

    public PracticeViewModel(
        IInterviewCoach coach,
        IProfileRepository profiles,
        ISessionRepository sessions,
        ISpeechToTextService speech,
        ILogger<PracticeViewModel> logger) : base(logger)
    {
        _coach = coach;
        _profiles = profiles;
        _sessions = sessions;
        _speech = speech;
        // Starts on the first catalog entry; an empty catalog would throw here.
        SelectedCategory = Categories[0];
        // Lets the view model react when the speech service stops by itself, not only through
        // StopMicrophone.
        _speech.ListeningStopped += OnListeningStopped;
    }

    public string MicrophoneLabel => IsListening ? "Stop microphone" : "Speak question";

    public Task OnNavigatedFromAsync()
    {
        StopMicrophone();
        return Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private Task GenerateAsync()
        => RunBusyAsync(async cancellationToken =>
        {
            // Ends dictation first so late recognition results cannot append to QuestionText while
            // the answer is prepared.
            StopMicrophone();
            SetStatus("Preparing a study answer...");
            var prompt = await _profiles.GetPromptAsync(cancellationToken);
            var resume = await _profiles.GetResumeAsync(cancellationToken);
            // Trimmed once and reused for both the coach request and the saved turn, so both hold
            // identical text.
            var question = QuestionText.Trim();

            var answer = await _coach.StudyAnswerAsync(new CoachRequest
            {
                Prompt = prompt,
                ResumeText = resume?.ExtractedText,
                Category = SelectedCategory.Category
            }, question, cancellationToken);

            StudyAnswer = answer.Answer;
            Explanation = answer.Explanation;
            KeyPoints = answer.KeyPoints;
            FollowUpQuestions = answer.FollowUpQuestions;
            // KeyPoints and FollowUpQuestions are plain properties rather than generated
            // observable ones, so their change notifications must be raised by hand.
            OnPropertyChanged(nameof(KeyPoints));
            OnPropertyChanged(nameof(FollowUpQuestions));
            HasResult = true;

            // For example, a 120-character question becomes its first 80 characters plus "...", 83
            // characters in all; questions of 80 or fewer characters are kept whole.
            var title = question.Length <= 80 ? question : question[..80] + "...";
            // The session is created only after the coach call returns, so a failed call saves
            // nothing; it is ended right after its single turn is added.
            var session = await _sessions.CreateAsync(SessionMode.QuestionPractice, SelectedCategory.Category, title, cancellationToken);
            await _sessions.AddTurnAsync(new SessionTurn
            {
                Id = Guid.NewGuid(),
                SessionId = session.Id,
                Question = question,
                UserAnswer = "",
                FeedbackSummary = answer.Explanation,
                ImprovedAnswer = answer.Answer,
                Details = FeedbackFormatter.FormatStudyDetails(answer),
                Score = null,
                CreatedAt = DateTimeOffset.UtcNow
            }, cancellationToken);
            await _sessions.EndAsync(session.Id, cancellationToken);
            SetStatus("Study answer ready. It was saved in History.");
        }, nameof(GenerateAsync));

    [RelayCommand(CanExecute = nameof(CanUseMicrophone))]
    private void ToggleMicrophone()
    {
        // When already listening, the command only stops and reports; it does not restart.
        if (_speech.IsListening) { StopMicrophone(); SetStatus("Microphone stopped."); return; }
        try
        {
            // The first callback appends final text to the question and clears the interim
            // preview; the second shows partial recognition in HearingText.
            _speech.Start(text => Ui.Run(() => { QuestionText = SpeechText.Append(QuestionText, text); HearingText = ""; }),
                partial => Ui.Run(() => HearingText = partial));
            IsListening = true;
            SetStatus("Listening. Speak the interview question.");
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Microphone could not start.");
            // A failed start leaves the screen not listening and shows the exception message as an
            // error.
            IsListening = false;
            SetStatus(exception.Message, isError: true);
        }
    }

    [RelayCommand]
    private void Clear()
    {
        StopMicrophone();
        QuestionText = ""; HearingText = "";
        StudyAnswer = ""; Explanation = "";
        KeyPoints = Array.Empty<string>();
        FollowUpQuestions = Array.Empty<string>();
        HasResult = false;
        OnPropertyChanged(nameof(KeyPoints));
        OnPropertyChanged(nameof(FollowUpQuestions));
        SetStatus(null);
    }

    private void StopMicrophone()
    {
        // Stop is called only on an active session, while local state is reset either way.
        if (_speech.IsListening) _speech.Stop();
        IsListening = false; HearingText = "";
    }

    private void OnListeningStopped(object? sender, string? message)
        => Ui.Run(() =>
        {
            // Captured before overwriting, so a stop message is reported only if the screen was
            // showing an active microphone.
            var wasListening = IsListening;
            IsListening = _speech.IsListening;
            // Raised explicitly because OnIsListeningChanged fires only when the value actually
            // changes.
            OnPropertyChanged(nameof(MicrophoneLabel));
            OnCommandsNeedRefresh();
            if (wasListening && !string.IsNullOrWhiteSpace(message)) SetStatus(message, isError: true);
        });

    /// <summary>
    /// Blank or whitespace-only questions keep Generate disabled.
    /// </summary>
    private bool CanGenerate() => !IsBusy && !string.IsNullOrWhiteSpace(QuestionText);
    private bool CanUseMicrophone() => !IsBusy;
    protected override void OnCommandsNeedRefresh()
    {
        GenerateCommand.NotifyCanExecuteChanged();
        ToggleMicrophoneCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-evaluates CanGenerate after each edit, including appended dictation.
    /// </summary>
    partial void OnQuestionTextChanged(string value) => OnCommandsNeedRefresh();
    partial void OnIsListeningChanged(bool value) => OnPropertyChanged(nameof(MicrophoneLabel));
}
