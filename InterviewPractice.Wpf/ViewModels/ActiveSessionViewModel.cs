/*
 * Runs one live interview practice session in a WPF window. It starts, pauses and resumes audio
 * capture and turns transcript events into a numbered transcript and a short overlay text. It asks
 * an AI answer service for answers on demand, from a screenshot, or automatically soon after a new
 * interviewer question. Access depends on an entitlement decision and, when the entitlement
 * service also reports credit usage, on usage reports timed by a stopwatch; the one-second clock
 * tick checks these limits and ends the session when one runs out. Start must run first: it resets
 * all state, subscribes to audio events and begins restoring saved lines, which ending waits for
 * before saving everything once and showing history.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Services;
using InterviewPractice.Core.Telemetry;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Threading;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class ActiveSessionViewModel : ViewModelBase
{
    private readonly IInterviewSessionRepository _sessions;
    private readonly ILocalResourceRepository _resources;
    private readonly IAudioCaptureSession _audio;
    private readonly IQuestionContextService _questions;
    private readonly IAiAnswerService _answers;
    private readonly IScreenCaptureCoordinator _capture;
    private readonly IUiPreferencesStore _preferences;
    private readonly IEntitlementService _entitlement;
    private readonly IAuthenticationService _auth;
    private readonly IShellNavigator _navigator;
    private readonly IAppTelemetry _telemetry;
    /// <summary>
    /// Created in the constructor but started only by Start; each tick runs UpdateClock, which both
    /// renders the elapsed time and polls the access and credit limits.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Captured again in Start. Audio events, streamed partial answers and the restore callback are
    /// marshalled onto it because they may arrive on other threads.
    /// </summary>
    private Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Holds the single pending auto-generate delay. Each new final segment cancels and replaces
    /// it, and it is linked to _lifetime so ending the session cancels it too.
    /// </summary>
    private CancellationTokenSource? _autoGenerate;
    /// <summary>
    /// Token for the current session's audio, resource and AI calls. Start cancels and replaces it,
    /// EndAsync cancels it only after the restore finishes, and a failed end creates a new one.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Answers in creation order; _historyIndex selects the one on screen, while RecentAnswers
    /// holds the same items newest first.
    /// </summary>
    private readonly List<GeneratedAnswer> _history = [];
    /// <summary>
    /// Ids of segments and answers already persisted or loaded from storage, so ending again after
    /// a partial failure does not insert them twice.
    /// </summary>
    private readonly HashSet<Guid> _storedIds = [];
    /// <summary>
    /// The saved-line restore started by Start; EndAsync awaits it before cancelling _lifetime.
    /// </summary>
    private Task _restore = Task.CompletedTask;
    /// <summary>
    /// Set to 1 with Interlocked when saving begins. While it is non-zero, new transcript lines,
    /// restored lines and new answers are dropped, so the set being saved stays fixed.
    /// </summary>
    private int _storing;
    /// <summary>
    /// Last sequence number given to a final segment. Numbering starts at 1 because of the
    /// pre-increment, and restore raises it to the highest stored sequence.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// Value of _sequence when the last answer succeeded. It is passed to DiscussionWindow.Build
    /// and compared in LiveQuestion, so lines up to this point count as already answered.
    /// </summary>
    private int _answeredSequence;
    private int _latestInterviewerSequence;
    /// <summary>
    /// A 0 or 1 flag swapped with CompareExchange, so only one manual, automatic or screenshot
    /// request runs at a time.
    /// </summary>
    private int _generating;
    /// <summary>
    /// _ending is set by EndAsync and StopForRequiredUpdate, _accessEnding when a limit forces the
    /// end; both block new requests and further limit checks in UpdateClock.
    /// </summary>
    private bool _ending;
    private bool _accessEnding;
    private DateTimeOffset _started;
    /// <summary>
    /// Copied from the entitlement decision. UpdateClock compares the time limit with elapsed time
    /// and the allowed-until value with the current UTC time.
    /// </summary>
    private TimeSpan? _sessionTimeLimit;
    private DateTimeOffset? _allowedUntilUtc;
    /// <summary>
    /// A new value is drawn for every "start" report, so each listening run after a pause reports
    /// under its own token.
    /// </summary>
    private Guid _creditToken;
    private bool _creditRunning;
    /// <summary>
    /// Seconds of stopwatch time allowed in the current run: milliseconds already reported, as
    /// seconds, plus the remaining seconds returned. For example, a tick at 10000 ms with 300
    /// seconds remaining gives 310, and UpdateClock ends the session once the stopwatch passes 310
    /// s.
    /// </summary>
    private double _creditBudget;
    /// <summary>
    /// Stopwatch milliseconds at the last allowed report; UpdateClock uses it to space tick reports
    /// 5000 ms apart.
    /// </summary>
    private long _lastCreditReport;
    /// <summary>
    /// True while a credit check runs, so the timer and the listening toggle do not start another
    /// one. _usageGate additionally serialises checks with stop reports.
    /// </summary>
    private bool _usageChecking;
    /// <summary>
    /// Becomes true only after the entitlement decision allows connecting; listening and answer
    /// generation are ignored or refused until then.
    /// </summary>
    private bool _entitlementReady;
    private readonly SemaphoreSlim _usageGate = new(1, 1);
    private readonly System.Diagnostics.Stopwatch _creditClock = new();
    /// <summary>
    /// Segments with a sequence at or below this value are hidden from the overlay; ClearBar moves
    /// it to the current sequence.
    /// </summary>
    private int _visibleAfterSequence;
    /// <summary>
    /// -1 means no answer is selected; ShowSelected then clears the position text.
    /// </summary>
    private int _historyIndex = -1;
    /// <summary>
    /// Text of the newest final line from the "System" or "Interviewer" speaker; its sequence is
    /// kept in _latestInterviewerSequence.
    /// </summary>
    private string _latestInterviewer = "";

    public ActiveSessionViewModel(
        IInterviewSessionRepository sessions,
        ILocalResourceRepository resources,
        IAudioCaptureSession audio,
        IQuestionContextService questions,
        IAiAnswerService answers,
        IScreenCaptureCoordinator capture,
        IUiPreferencesStore preferences,
        IEntitlementService entitlement,
        IAuthenticationService auth,
        IShellNavigator navigator,
        IAppTelemetry telemetry,
        ILogger<ActiveSessionViewModel> logger) : base(logger)
    {
        _sessions = sessions;
        _resources = resources;
        _audio = audio;
        _questions = questions;
        _answers = answers;
        _capture = capture;
        _preferences = preferences;
        _entitlement = entitlement;
        _auth = auth;
        _navigator = navigator;
        _telemetry = telemetry;
        // One-second ticks keep the h:mm:ss display current and bound how late a limit is noticed
        // to about one second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => UpdateClock();
    }

    /// <summary>
    /// Replaced by Start. Its Status drives BlocksClose and the admission checks before every AI
    /// request.
    /// </summary>
    public InterviewSession Session { get; private set; } = new();
    public ObservableCollection<TranscriptSegment> Transcript { get; } = [];
    public ObservableCollection<GeneratedAnswer> RecentAnswers { get; } = [];
    public ObservableCollection<AudioSourceOption> Sources { get; } = [];

    /// <summary>Honest label for the two-stream capture, never cryptic enums.</summary>
    public string AudioNote { get; } =
        "Microphone capture uses the Windows default input. System audio uses the default playback device.";

    /// <summary>
    /// The CommunityToolkit source generator turns each of these fields into a bindable public
    /// property and calls the matching partial On...Changed hook only when the value changes.
    /// </summary>
    [ObservableProperty] private string _detectedQuestion = "";
    [ObservableProperty] private string _latestAnswer = "";
    [ObservableProperty] private string _failure = "";
    [ObservableProperty] private string _partialText = "";
    [ObservableProperty] private string _barTranscript = "Listening to you and the interviewer…";
    [ObservableProperty] private string _bannerText = "Listening to you and the interviewer…";
    [ObservableProperty] private string _answerPosition = "";
    public ObservableCollection<string> VisibleTranscript { get; } = [];
    [ObservableProperty] private bool _isAnswerOpen;
    [ObservableProperty] private bool _isChatOpen;
    [ObservableProperty] private string _chatText = "";
    [ObservableProperty] private string _elapsedText = "00:00:00";
    [ObservableProperty] private string _listeningLabel = "Start";
    [ObservableProperty] private bool _isGenerating;
    /// <summary>
    /// Loaded from preferences in Start; OnUseLoopbackChanged writes every change back, so a load
    /// that changes the value also triggers a save.
    /// </summary>
    [ObservableProperty] private bool _useLoopback = true;
    [ObservableProperty] private AudioSourceOption? _selectedMicrophone;

    /// <summary>
    /// Set when the usage service reports that the session is not credit based. Generation is then
    /// allowed without a running credit clock, and no further usage checks run.
    /// </summary>
    private bool _usageNotRequired;

    /// <summary>True while the session is active, listening or paused.</summary>
    public bool BlocksClose => Session.Status is InterviewSessionStatus.Connecting or InterviewSessionStatus.Paused or InterviewSessionStatus.Ongoing;

    public bool HasAnswer => !string.IsNullOrWhiteSpace(LatestAnswer);

    /// <summary>
    /// HasAnswer is computed, so its change notice is raised here each time LatestAnswer changes.
    /// </summary>
    partial void OnLatestAnswerChanged(string value) => OnPropertyChanged(nameof(HasAnswer));

    /// <summary>
    /// The whole preferences object is reloaded before saving so the other stored settings are
    /// kept.
    /// </summary>
    partial void OnUseLoopbackChanged(bool value)
    {
        var preferences = _preferences.Load();
        preferences.LoopbackEnabled = value;
        _preferences.Save(preferences);
    }

    /// <summary>
    /// A null selection, as when no microphone is listed, is not saved, so the stored microphone id
    /// survives an empty device list.
    /// </summary>
    partial void OnSelectedMicrophoneChanged(AudioSourceOption? value)
    {
        if (value is null)
        {
            return;
        }
        var preferences = _preferences.Load();
        preferences.MicrophoneId = value.Id;
        _preferences.Save(preferences);
    }

    /// <summary>
    /// Prepares this instance for a new session: it cancels the previous session's token, clears
    /// transcript and answer history, reloads audio preferences and devices, subscribes to audio
    /// events and starts the clock. Restoring saved lines and the entitlement check then start
    /// without being awaited.
    /// </summary>
    public void Start(InterviewSession session)
    {
        _entitlementReady = false;
        _usageNotRequired = false;
        _creditRunning = false;
        _creditClock.Reset();
        _ending = false;
        _accessEnding = false;
        _sessionTimeLimit = null;
        _allowedUntilUtc = null;
        // Clearing the flag lets ShowTranscript, Remember and the restore accept input again after
        // an earlier session was saved.
        Interlocked.Exchange(ref _storing, 0);
        _storedIds.Clear();
        // Cancelling the old source stops any restore, generation or audio call still bound to the
        // previous session before a new source is made.
        _lifetime.Cancel();
        _lifetime = new CancellationTokenSource();
        Session = session;
        // The instance can be reused, so marshalling is bound to whatever thread calls Start.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Without a recorded start the clock counts from now; the restore can later replace this
        // with the stored start time.
        _started = session.StartedAt ?? DateTimeOffset.Now;
        DetectedQuestion = "";
        LatestAnswer = "";
        Failure = "";
        PartialText = "";
        _visibleAfterSequence = 0;
        _history.Clear();
        _historyIndex = -1;
        _answeredSequence = 0;
        _latestInterviewerSequence = 0;
        _latestInterviewer = "";
        AnswerPosition = "";
        ChatText = "";
        Transcript.Clear();
        RecentAnswers.Clear();
        // With an empty transcript and _visibleAfterSequence at 0 this shows the listening
        // placeholder.
        RefreshVisibleTranscript();
        IsAnswerOpen = false;
        IsChatOpen = false;
        _sequence = 0;
        UseLoopback = _preferences.Load().LoopbackEnabled;
        // LoadSources calls the SelectedMicrophone setter, which writes UI preferences.
        LoadSources();
        // Removing before adding keeps exactly one subscription of each handler even when Start
        // runs again on the same instance.
        _audio.TranscriptAvailable -= OnTranscript;
        _audio.DeviceLost -= OnDeviceLost;
        _audio.TranscriptAvailable += OnTranscript;
        _audio.DeviceLost += OnDeviceLost;
        UpdateListeningLabel();
        UpdateClock();
        _timer.Start();
        // The restore task is kept for EndAsync to await; the entitlement check handles its own
        // failures by ending the session.
        _restore = RestoreSavedLinesAsync();
        _ = ApplyEntitlementAsync();
    }

    /// <summary>
    /// Three-way toggle on the audio state: listening pauses and stops the credit run, paused
    /// resumes and reports credit usage, anything else starts capture with whichever sources exist.
    /// It does nothing before entitlement is ready or while a credit check runs.
    /// </summary>
    [RelayCommand]
    private async Task ToggleListeningAsync()
    {
        if (!_entitlementReady || _usageChecking)
        {
            return;
        }
        try
        {
            if (_audio.IsListening)
            {
                _audio.Pause();
                Session.Status = InterviewSessionStatus.Paused;
                await StopCreditUsageAsync();
            }
            else if (_audio.IsPaused)
            {
                await _audio.ResumeAsync(_lifetime.Token);
                Session.Status = InterviewSessionStatus.Ongoing;
                await CheckCreditUsageAsync();
            }
            else
            {
                var preferences = _preferences.Load();
                var available = _audio.ListSources();
                // The microphone is used whenever any microphone is available; system audio only
                // when UseLoopback is on and a loopback source exists. With loopback switched off
                // and no microphone, both are false and the error below is shown.
                var micAvailable = available.Any(source => source.Kind == AudioSourceKind.Microphone && source.IsAvailable);
                var loopbackAvailable = UseLoopback && available.Any(source =>
                    source.Kind == AudioSourceKind.Loopback && source.IsAvailable);
                if (!micAvailable && !loopbackAvailable)
                {
                    throw new InterviewPracticeException(
                        "No microphone or system audio was found. Check your Windows sound settings.");
                }
                await _audio.StartAsync(new AudioStartRequest
                {
                    UseMicrophone = micAvailable,
                    UseLoopback = loopbackAvailable,
                    MicrophoneId = SelectedMicrophone?.Id ?? preferences.MicrophoneId
                }, _lifetime.Token);
                Session.Status = InterviewSessionStatus.Ongoing;
                // Starting to listen sends the credit "start" report when usage is credit based.
                await CheckCreditUsageAsync();
            }
            Failure = "";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Failure = exception is InterviewPracticeException known
                ? known.Message
                : "Audio could not be changed. Check your microphone and try again.";
            Logger.LogWarning(exception, "Listening change failed for session {SessionId}.", Session.Id);
        }
        // Runs after success and failure alike, so the label matches the real audio state.
        UpdateListeningLabel();
    }

    /// <summary>Manual tap / Ctrl+Shift+Space: answers what is asked "now" even before an interview sentence arrives.</summary>
    [RelayCommand]
    private Task GenerateAsync() => GenerateCoreAsync(AnswerSource.Manual, ChatText);

    public void OpenChat() => IsChatOpen = true;

    /// <summary>delta -1 = older, +1 = newer. Returns true when the visible answer actually changed.</summary>
    public bool MoveAnswer(int delta)
    {
        if (_history.Count < 2)
        {
            return false;
        }
        // Moves within the answer history and stops at both ends. With 3 answers shown at index 2,
        // delta -1 gives index 1 and true; delta +1 clamps to 2, which equals the current index,
        // so false.
        var target = Math.Clamp(_historyIndex + delta, 0, _history.Count - 1);
        if (target == _historyIndex)
        {
            return false;
        }
        _historyIndex = target;
        ShowSelected();
        return true;
    }

    [RelayCommand]
    private Task RetryAsync() => GenerateCoreAsync(AnswerSource.Manual, ChatText);

    /// <summary>
    /// Uses the same admission checks and single-flight flag as GenerateCoreAsync, but sends a
    /// screen capture plus an instruction built from the live question and any typed text.
    /// </summary>
    [RelayCommand]
    private async Task CaptureAsync()
    {
        if (!_entitlementReady || _ending || _accessEnding
            || Session.Status != InterviewSessionStatus.Ongoing
            || (!_usageNotRequired && !_creditRunning))
        {
            Failure = "Resume your interview and verify access before generating answers.";
            return;
        }
        // CompareExchange sets the flag to 1 only when it was 0 and returns the old value, so a
        // non-zero result means another request holds it.
        if (Interlocked.CompareExchange(ref _generating, 1, 0) != 0)
        {
            // A screenshot or manual answer is already in flight.
            return;
        }
        try
        {
            IsGenerating = true;
            IsAnswerOpen = true;
            Failure = "";
            // The previous answer is cleared so the open panel shows an empty answer while the
            // screenshot is analysed.
            LatestAnswer = "";
            AnswerPosition = "";
            var image = await _capture.CaptureAsync();
            var liveQuestion = LiveQuestion();
            var user = string.IsNullOrWhiteSpace(ChatText) ? "" : ChatText.Trim();
            var discussion = CaptureDiscussion();
            // Live question and typed text are joined by a newline, skipping blank parts. A live
            // question with no typed text gives just the question; both blank leave the
            // instruction empty, which is then sent as null.
            var instruction = string.Join("\n", new[] { liveQuestion.Trim(), user }.Where(text => !string.IsNullOrWhiteSpace(text)));
            // The question argument stays empty here; the screenshot request carries its text as
            // ExtraInstruction instead.
            var request = await BuildRequestAsync(
                AnswerSource.Screenshot, string.IsNullOrWhiteSpace(instruction) ? null : instruction, "", discussion);
            var result = await _answers.AnalyzeScreenshotAsync(request, image, _lifetime.Token);
            await ApplyResultAsync(result, AnswerSource.Screenshot);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Failure = exception is InterviewPracticeException known
                ? known.Message
                : "We could not read that screenshot. Try capturing the question again.";
            Logger.LogWarning(exception, "Screenshot analysis failed for session {SessionId}.", Session.Id);
        }
        finally
        {
            IsGenerating = false;
            // Reset in finally so a failure or cancellation never leaves generation blocked.
            Interlocked.Exchange(ref _generating, 0);
        }
    }

    [RelayCommand]
    private void ToggleChat() => IsChatOpen = !IsChatOpen;

    /// <summary>
    /// Hides every segment received so far from the overlay while later ones appear again; because
    /// _visibleAfterSequence is then non-zero, the empty overlay does not return to the
    /// placeholder.
    /// </summary>
    [RelayCommand]
    private void ClearBar()
    {
        PartialText = "";
        _visibleAfterSequence = _sequence;
        RefreshVisibleTranscript();
    }

    [RelayCommand]
    private void CopyAnswer()
    {
        if (!string.IsNullOrWhiteSpace(LatestAnswer))
        {
            Clipboard.SetText(LatestAnswer);
        }
    }

    /// <summary>Immediate teardown for a required update: audio and timers stop now so the installer can replace a
    /// closed app. The session is not saved here.</summary>
    public void StopForRequiredUpdate()
    {
        _creditClock.Stop();
        // The stop report is not awaited, so teardown continues at once and the report finishes or
        // fails on its own.
        _ = StopCreditUsageAsync();
        _ending = true;
        _autoGenerate?.Cancel();
        _timer.Stop();
        _audio.TranscriptAvailable -= OnTranscript;
        _audio.DeviceLost -= OnDeviceLost;
        _audio.Stop();
        // Cancelling the token last stops the restore and in-flight requests; unlike EndAsync,
        // nothing is saved.
        _lifetime.Cancel();
    }

    /// <summary>
    /// Stops credits, auto-generation, the timer and audio, then saves. On success the session is
    /// marked ended, telemetry is sent and history is shown. On failure enough is restored to try
    /// again: flags cleared, a new token, audio events and the timer resubscribed, while _storedIds
    /// keeps what was already written so a retry stores only the rest.
    /// </summary>
    [RelayCommand]
    private async Task EndAsync()
    {
        _ending = true;
        _creditClock.Stop();
        await StopCreditUsageAsync();
        _autoGenerate?.Cancel();
        _timer.Stop();
        _audio.TranscriptAvailable -= OnTranscript;
        _audio.DeviceLost -= OnDeviceLost;
        _audio.Stop();
        // The owner id is sent only when it parses as a Guid; otherwise the telemetry event
        // carries null.
        Guid? userId = Guid.TryParse(Session.OwnerUserId, out var parsedUserId) ? parsedUserId : null;
        try
        {
            // Awaiting an empty Background-priority operation first lets higher-priority work
            // already queued on the dispatcher, such as pending transcript callbacks, run before
            // the restore is awaited.
            await _dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Background);
            // Wait for the interview's own saved lines to be inserted BEFORE cancelling: otherwise an in-flight load
            // hits the cancelled token and End throws "operation was canceled" even though the transcript was fine.
            await _restore;
            _lifetime.Cancel();
            // A second flush after cancelling lets callbacks queued in the meantime add their
            // lines, so they are in Transcript when StoreSessionAsync copies it.
            await _dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Background);
            await StoreSessionAsync();
            Session.Status = InterviewSessionStatus.Ended;
            // Duration runs from _started, which the restore may have set to the stored start, and
            // is clamped at zero.
            _telemetry.Track(new AppTelemetryEvent(
                AppTelemetryNames.Categories.Session, AppTelemetryNames.Actions.InterviewEnd, AppTelemetryNames.Outcomes.Success, "Interview session ended",
                userId, _auth.GetCurrentUser()?.Email,
                DurationMilliseconds: (long)Math.Max(0, (DateTimeOffset.UtcNow - _started).TotalMilliseconds),
                Properties: new Dictionary<string, object?> { ["sessionId"] = Session.Id.ToString("D"), ["sessionType"] = Session.SessionType }));
            _navigator.ShowHistory();
        }
        catch (Exception exception)
        {
            _ending = false;
            Interlocked.Exchange(ref _storing, 0);
            // The old source is already cancelled, so later calls need a new one for a retry.
            _lifetime = new CancellationTokenSource();
            _audio.TranscriptAvailable += OnTranscript;
            _audio.DeviceLost += OnDeviceLost;
            Failure = "We could not save the session. Please try ending it again.";
            Guid? failedOwner = Guid.TryParse(Session.OwnerUserId, out var owner) ? owner : null;
            Logger.LogWarning(exception, "Ending session {SessionId} failed.", Session.Id);
            _telemetry.Track(new AppTelemetryEvent(
                AppTelemetryNames.Categories.Session, AppTelemetryNames.Actions.InterviewEnd, AppTelemetryNames.Outcomes.Failure, "Interview session end failed", failedOwner,
                _auth.GetCurrentUser()?.Email, exception.GetType().Name,
                Properties: new Dictionary<string, object?> { ["sessionId"] = Session.Id.ToString("D"), ["exceptionType"] = exception.GetType().Name }));
            _timer.Start();
        }
    }

    /// <summary>
    /// Shared path for manual and automatic answers. In credit mode the credit clock must be
    /// running; when usage is not required that check is skipped. The question is resolved from the
    /// typed text, the live question and one discussion snapshot, then the streamed text goes
    /// through PublishPartial and the final result through ApplyResultAsync.
    /// </summary>
    private async Task GenerateCoreAsync(AnswerSource source, string? extra)
    {
        // Do not admit a new AI request while access is ending or the session is not listening.
        if (!_entitlementReady || _ending || _accessEnding
            || Session.Status != InterviewSessionStatus.Ongoing
            || (!_usageNotRequired && !_creditRunning))
        {
            Failure = "Resume your interview and verify access before generating answers.";
            return;
        }
        if (Interlocked.CompareExchange(ref _generating, 1, 0) != 0)
        {
            // A screenshot or manual answer is already in flight.
            return;
        }
        try
        {
            Failure = "";

            var user = string.IsNullOrWhiteSpace(extra) ? null : extra.Trim();
            // Snapshot the bounded discussion once so the question and the request see the same lines.
            var discussion = CaptureDiscussion();
            // The resolved question may be blank; the two checks below handle a blank question
            // with no discussion and with discussion.
            var question = DiscussionWindow.ResolveQuestion(user, LiveQuestion(), discussion);
            if (string.IsNullOrWhiteSpace(question) && discussion.Count == 0)
            {
                Failure = "Nothing to answer yet. Wait for the interviewer, or press Ctrl+Shift+Space and type a question.";
                return;
            }
            // For example, discussion lines "Interviewer: …" and "You: …" become a two-line
            // question joined by a newline.
            if (string.IsNullOrWhiteSpace(question))
            {
                // No question-shaped line: answer the recent discussion.
                question = string.Join('\n', discussion);
            }
            // DisplayQuestion caps the shown question at 400 characters.
            DetectedQuestion = DisplayQuestion(question);
            LatestAnswer = "";
            AnswerPosition = "";
            IsAnswerOpen = true;
            IsGenerating = true;

            var request = await BuildRequestAsync(source, null, question, discussion);
            // The service calls PublishPartial with streamed question and answer text, possibly
            // from another thread.
            var result = await _answers.GenerateAsync(request, PublishPartial, _lifetime.Token);
            await ApplyResultAsync(result, source);
            // Only once the request has succeeded the typed text belongs to this answer; a failed retry keeps it.
            if (result.Succeeded)
            {
                ChatText = "";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Failure = exception is InterviewPracticeException known
                ? known.Message
                : "We could not generate an answer. Please try again.";
            Logger.LogWarning(exception, "Answer generation failed for session {SessionId}.", Session.Id);
        }
        finally
        {
            IsGenerating = false;
            Interlocked.Exchange(ref _generating, 0);
        }
    }

    private void PublishPartial(string question, string answer)
    {
        // May be called off the UI thread; marshal with BeginInvoke.
        if (_dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            _ = _dispatcher.BeginInvoke(Apply);
        }

        void Apply()
        {
            // A blank question in a streamed update keeps the question already shown.
            if (!string.IsNullOrWhiteSpace(question))
            {
                DetectedQuestion = DisplayQuestion(question);
            }
            // Each call replaces LatestAnswer with the given text; nothing is appended here.
            LatestAnswer = answer;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. On failure it shows the failure text and
    /// any question the service returned. On success it marks the question answered, moves
    /// _answeredSequence to the current sequence and adds the answer to history, which also
    /// displays it.
    /// </summary>
    private Task ApplyResultAsync(AnswerResult result, AnswerSource source)
    {
        if (!result.Succeeded)
        {
            Failure = string.IsNullOrWhiteSpace(result.FailureMessage)
                ? "We could not generate an answer. Please try again."
                : result.FailureMessage;
            if (!string.IsNullOrWhiteSpace(result.Question))
            {
                // The returned question is shown as is, without the 400-character cap applied by
                // DisplayQuestion.
                DetectedQuestion = result.Question;
            }
            // Nothing was answered, so the question stays open.
            return Task.CompletedTask;
        }
        _questions.MarkAnswered();
        // For example, an answer completing at sequence 12 means LiveQuestion later skips
        // interviewer lines numbered 12 or lower.
        _answeredSequence = _sequence;
        var answer = new GeneratedAnswer
        {
            SessionId = Session.Id,
            Question = result.Question,
            Answer = result.Answer,
            Source = source
        };
        Remember(answer);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The resume text and documents are loaded with the session token on every call, so cancelling
    /// at End also aborts building a request. A session without a resume id sends a null resume.
    /// </summary>
    private async Task<AnswerRequest> BuildRequestAsync(AnswerSource source, string? extra, string question,
        IReadOnlyList<string>? discussion = null)
    {
        string? resume = null;
        if (Session.ResumeId is { } resumeId)
        {
            resume = (await _resources.GetResumeAsync(resumeId, _lifetime.Token))?.ExtractedText;
        }

        // Documents are read again for every request; nothing is cached between answers.
        var documents = await _resources.GetDocumentsAsync(Session.DocumentIds, _lifetime.Token);

        // Callers that already captured discussion pass the same snapshot through, so a screenshot and a typed
        // question never disagree about what the discussion was.
        var discussionLines = discussion ?? CaptureDiscussion();
        return new AnswerRequest
        {
            Question = question ?? "",
            RecentSegments = _questions.RecentSegments.ToList(),
            DiscussionTranscript = discussionLines,
            Summary = _questions.Summary,
            ResumeText = resume,
            JobDescription = Session.JobDescription,
            TargetRole = Session.TargetRole,
            Company = Session.Company,
            DocumentExcerpts = documents.Select(document => document.ExtractedText).ToList(),
            AiInstructions = Session.AiInstructions,
            ResponseLanguage = Session.ResponseLanguage,
            AnswerStyle = Session.AnswerStyle,
            Source = source,
            ExtraInstruction = string.IsNullOrWhiteSpace(extra) ? null : extra.Trim(),
            PriorExchanges = PriorExchanges(),
            ModelName = Session.ModelName
        };
    }

    /// <summary>The bounded recent discussion, captured immediately before a generation request starts.</summary>
    private IReadOnlyList<string> CaptureDiscussion()
        => DiscussionWindow.Build(Transcript, _answeredSequence, DateTimeOffset.UtcNow, PartialText);

    /// <summary>
    /// For example, a 450-character question becomes its first 400 characters, with trailing
    /// whitespace removed, followed by an ellipsis.
    /// </summary>
    private static string DisplayQuestion(string question)
    {
        var trimmed = question.Trim();
        return trimmed.Length <= 400 ? trimmed : trimmed[..400].TrimEnd() + "…";
    }

    /// <summary>
    /// Audio capture may raise this on another thread; on the UI thread it runs at once, otherwise
    /// it is queued with BeginInvoke.
    /// </summary>
    private void OnTranscript(object? sender, TranscriptCaptured captured)
    {
        if (_dispatcher.CheckAccess())
        {
            ShowTranscript(captured);
            return;
        }
        _dispatcher.BeginInvoke(() => ShowTranscript(captured));
    }

    /// <summary>
    /// A partial event only updates the overlay's last line; a final event adds a numbered segment,
    /// updates the interviewer tracking and question service, and restarts the auto-generate delay.
    /// Exceptions are logged and swallowed so the event handler never throws.
    /// </summary>
    private void ShowTranscript(TranscriptCaptured captured)
    {
        try
        {
            // Lines are dropped once saving starts so Transcript does not change while
            // StoreSessionAsync works through it.
            if (Volatile.Read(ref _storing) != 0)
            {
                return;
            }
            if (!captured.IsFinal)
            {
                if (captured.Text == "…")
                {
                    // Speech was detected but recognition has not returned text yet: show a speaking state
                    // without disturbing an actual partial sentence.
                    if (string.IsNullOrWhiteSpace(PartialText))
                    {
                        // Both "System" and "Interviewer" count as the interviewer, the same rule
                        // FormatBar uses.
                        PartialText = captured.Speaker is "System" or "Interviewer"
                            ? "Interviewer is speaking…"
                            : "You are speaking…";
                        RefreshVisibleTranscript();
                    }
                    return;
                }
                // A partial replaces the previous partial, so the overlay shows one in-progress
                // line until the final text arrives.
                PartialText = FormatBar(captured.Speaker, captured.Text);
                RefreshVisibleTranscript();
                return;
            }
            // The final segment supersedes the in-progress line, so the partial is cleared before
            // the segment is added.
            PartialText = "";
            var segment = new TranscriptSegment
            {
                SessionId = Session.Id,
                Sequence = ++_sequence,
                Speaker = captured.Speaker,
                Text = captured.Text
            };
            // The pre-increment gives the first segment sequence 1, matching the
            // _visibleAfterSequence and _answeredSequence comparisons.
            Transcript.Add(segment);
            if (captured.Speaker is "System" or "Interviewer")
            {
                _latestInterviewer = captured.Text;
                _latestInterviewerSequence = segment.Sequence;
            }
            RefreshVisibleTranscript();
            // Every final line reaches the question service, but its CurrentQuestion is shown only
            // while no answer exists; after that the selected answer owns DetectedQuestion.
            _questions.AddFinalSegment(captured.Text);
            if (_history.Count == 0 && !string.IsNullOrWhiteSpace(_questions.CurrentQuestion))
            {
                DetectedQuestion = _questions.CurrentQuestion;
            }
            // Every final line restarts the auto-generate delay, so answers wait for a pause in
            // the speech.
            ScheduleAutoGenerate();
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Transcript could not be shown for session {SessionId}.", Session.Id);
        }
    }

    private void OnDeviceLost(object? sender, string message)
    {
        if (_dispatcher.CheckAccess())
        {
            ShowDeviceLost(message);
            return;
        }
        _dispatcher.BeginInvoke(() => ShowDeviceLost(message));
    }

    /// <summary>
    /// A lost device pauses the session and ends the credit run without awaiting the stop report;
    /// the label is recomputed from the audio state.
    /// </summary>
    private void ShowDeviceLost(string message)
    {
        Session.Status = InterviewSessionStatus.Paused;
        _creditClock.Stop();
        _ = StopCreditUsageAsync();
        Failure = message;
        UpdateListeningLabel();
    }

    /// <summary>
    /// Debounced automatic answering: each call cancels the pending delay, and a request starts
    /// only after 1200 ms with no newer final line and only if the same question is still open.
    /// Lines at 0 s and 0.8 s cancel the first delay and generate at about 2.0 s.
    /// </summary>
    private void ScheduleAutoGenerate()
    {
        if (!Session.AutoGenerateAnswers || !_questions.HasUnansweredQuestion || _ending)
        {
            return;
        }
        // The old source is cancelled before it is disposed so its delay ends with a cancellation
        // that the catch below ignores.
        _autoGenerate?.Cancel();
        _autoGenerate?.Dispose();
        _autoGenerate = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _autoGenerate.Token;
        var question = _questions.CurrentQuestion;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(1200), token);
                // Invoke runs the check on the UI thread, where the request starts;
                // GenerateCoreAsync still applies its own admission checks.
                _dispatcher.Invoke(() =>
                {
                    // Only act if the question is still the one we saw and is still open.
                    if (_ending || _questions.CurrentQuestion != question || !_questions.HasUnansweredQuestion)
                    {
                        return;
                    }
                    _ = GenerateCoreAsync(AnswerSource.Automatic, null);
                });
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// Sets _storing first so no new lines or answers join while saving. Segments go in sequence
    /// order and answers in creation order, then the status is set to ended; when SaveTranscript is
    /// off, only the status is written.
    /// </summary>
    private async Task StoreSessionAsync()
    {
        Interlocked.Exchange(ref _storing, 1);
        if (Session.SaveTranscript)
        {
            // Both lists are copied before the first await, so collection changes during the
            // awaits do not affect the loops.
            var segments = Transcript.OrderBy(segment => segment.Sequence).ToList();
            var questions = _history.OrderBy(question => question.CreatedAt).ToList();
            foreach (var segment in segments)
            {
                await StoreOnceAsync(segment.Id, token => _sessions.AddTranscriptSegmentAsync(segment, token));
            }
            foreach (var question in questions)
            {
                await StoreOnceAsync(question.Id, token => _sessions.AddAnswerAsync(question, token));
            }
        }
        // Uses CancellationToken.None so the final status write is not cut short by the cancelled
        // session token.
        await _sessions.UpdateStatusAsync(Session.Id, InterviewSessionStatus.Ended, CancellationToken.None);
    }

    /// <summary>
    /// Adds the id before the await so the same item is never written twice. A failed write removes
    /// it again, so a later End retry stores it.
    /// </summary>
    private async Task StoreOnceAsync(Guid id, Func<CancellationToken, Task> store)
    {
        if (!_storedIds.Add(id))
        {
            return;
        }
        try
        {
            // Final durability must survive this window closing immediately after End.
            await store(CancellationToken.None);
        }
        catch
        {
            _storedIds.Remove(id);
            throw;
        }
    }

    /// <summary>Restores the saved lines of the same session.</summary>
    private async Task RestoreSavedLinesAsync()
    {
        // Nothing was saved earlier when the session does not save transcripts, so there is
        // nothing to restore.
        if (!Session.SaveTranscript)
        {
            return;
        }
        // The id is captured so results are dropped if Start switched to another session while the
        // load ran.
        var sessionId = Session.Id;
        try
        {
            var stored = await _sessions.GetAsync(sessionId, _lifetime.Token);
            if (stored is null)
            {
                return;
            }
            // Invoke applies the stored data on the UI thread, where Transcript and the question
            // service are changed.
            _dispatcher.Invoke(() =>
            {
                if (sessionId != Session.Id || Volatile.Read(ref _storing) != 0)
                {
                    return;
                }
                // Restored segments count as stored so End does not insert them again, and any
                // segment already present by Id is skipped.
                foreach (var segment in stored.Segments)
                {
                    _storedIds.Add(segment.Id);
                    if (Transcript.Any(existing => existing.Id == segment.Id))
                    {
                        continue;
                    }
                    Transcript.Add(segment);
                    _questions.MarkAnswered(); // never replay restored lines as "new" questions
                    _questions.AddFinalSegment(segment.Text);
                    _sequence = Math.Max(_sequence, segment.Sequence);
                }
                // Stored answers are not added to the answer history; only their ids are marked
                // stored.
                foreach (var answer in stored.Answers)
                {
                    _storedIds.Add(answer.Id);
                }
                // A final MarkAnswered keeps the last restored question from being answered
                // automatically.
                _questions.MarkAnswered();
                if (_history.Count == 0 && !string.IsNullOrWhiteSpace(_questions.CurrentQuestion))
                {
                    DetectedQuestion = _questions.CurrentQuestion;
                }
                // The stored start time replaces _started for the clock and the end telemetry.
                if (stored.StartedAt is { } original)
                {
                    _started = original;
                }
                RefreshVisibleTranscript();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Saved transcript could not be restored for session {SessionId}.", Session.Id);
        }
    }

    /// <summary>
    /// Lists only microphones and selects the stored microphone, else the first one, else none.
    /// </summary>
    private void LoadSources()
    {
        Sources.Clear();
        var preferences = _preferences.Load();
        foreach (var source in _audio.ListSources().Where(entry => entry.Kind == AudioSourceKind.Microphone))
        {
            Sources.Add(source);
        }
        SelectedMicrophone = Sources.FirstOrDefault(source => source.Id == preferences.MicrophoneId) ?? Sources.FirstOrDefault();
    }

    /// <summary>
    /// Paused wins over listening, so a paused session shows "Resume".
    /// </summary>
    private void UpdateListeningLabel()
        => ListeningLabel = _audio.IsPaused ? "Resume" : _audio.IsListening ? "Pause" : "Start";

    /// <summary>
    /// Order matters: the display is always updated first, then limit checks stop while ending,
    /// followed by the credit budget, report cadence, plan window and session time limit.
    /// </summary>
    private void UpdateClock()
    {
        var elapsed = DateTimeOffset.Now - _started;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        // For example, 3725 seconds shows "1:02:05" and 125 seconds shows "02:05".
        ElapsedText = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        if (_ending || _accessEnding)
        {
            return;
        }

        if (_creditRunning)
        {
            var creditElapsed = _creditClock.Elapsed;
            if (creditElapsed.TotalSeconds >= _creditBudget)
            {
                _ = EndForAccessLimitAsync("Your credits have ended. Choose a plan on the website to continue.");
                return;
            }
        }

        // Credit usage is reported every five seconds while listening.
        if (_entitlementReady && !_usageChecking && Session.Status == InterviewSessionStatus.Ongoing
            && (!_creditRunning || _creditClock.ElapsedMilliseconds - _lastCreditReport >= 5000))
        {
            // With the last report at 10000 ms, a tick at 14900 ms is skipped and one at 15000 ms
            // or later reports. Before a run starts, every tick tries a start report while
            // Ongoing.
            _ = CheckCreditUsageAsync();
        }

        // The plan window is checked against UTC time, independent of how long this session has
        // run.
        if (_allowedUntilUtc is { } windowEnd && DateTimeOffset.UtcNow >= windowEnd)
        {
            _ = EndForAccessLimitAsync("Your free trial or plan has ended, so this interview has been stopped. Choose a plan on the website to continue.");
            return;
        }
        // The time limit is measured from _started, so a restored start time counts earlier time
        // too.
        if (_sessionTimeLimit is { } maximum && elapsed >= maximum)
        {
            _ = EndForAccessLimitAsync("Your 10-minute free trial has ended, so this interview has been stopped. Choose a plan on the website to continue.");
        }
    }

    /// <summary>
    /// Runs once per Start. The limits are stored before the CanConnect check, and a decision
    /// arriving after ending began is ignored. Any failure except cancellation ends the session
    /// with a reconnect message.
    /// </summary>
    private async Task ApplyEntitlementAsync()
    {
        try
        {
            var decision = await _entitlement.BeginInterviewAccessAsync(Session, _lifetime.Token);
            if (_ending || _accessEnding)
            {
                return;
            }
            _sessionTimeLimit = decision.SessionTimeLimit;
            _allowedUntilUtc = decision.AllowedUntilUtc;
            if (!decision.CanConnect)
            {
                await EndForAccessLimitAsync(decision.Message);
                return;
            }
            _entitlementReady = true;
            await CheckCreditUsageAsync();
            // A free decision with an end time always replaces the banner; otherwise only a
            // non-blank message does.
            if (decision.Kind == EntitlementKind.Free && decision.AllowedUntilUtc is not null)
            {
                BannerText = decision.Message;
            }
            else if (!string.IsNullOrWhiteSpace(decision.Message))
            {
                BannerText = decision.Message;
            }
            // Running the clock at once checks the new limits without waiting for the next tick.
            UpdateClock();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Entitlement check failed during session {SessionId}.", Session.Id);
            await EndForAccessLimitAsync("We could not verify your plan. Reconnect when your connection is restored.");
        }
    }

    /// <summary>
    /// Works only when the entitlement service also implements ICreditUsageService. The first
    /// report is "start" with 0 ms under a new token, later ones are "tick" with the stopwatch
    /// time. A non-credit reply turns checks off; a refusal, an error or the 8-second timeout ends
    /// the session.
    /// </summary>
    private async Task CheckCreditUsageAsync()
    {
        if (_usageChecking || _usageNotRequired || _ending || Session.Status != InterviewSessionStatus.Ongoing
            || _entitlement is not ICreditUsageService usage)
        {
            return;
        }
        // The flag is set before waiting on the gate so the timer does not start another check
        // meanwhile.
        _usageChecking = true;
        string? failure = null;
        await _usageGate.WaitAsync();
        try
        {
            // Checked again inside the gate because a pause or end may have happened while
            // waiting.
            if (_ending || Session.Status != InterviewSessionStatus.Ongoing)
            {
                return;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var starting = !_creditRunning;
            if (starting)
            {
                _creditToken = Guid.NewGuid();
            }
            var elapsed = starting ? 0 : _creditClock.ElapsedMilliseconds;
            var decision = await usage.ReportUsageAsync(
                _creditToken, starting ? "start" : "tick", elapsed, timeout.Token);
            if (!decision.IsCredit)
            {
                _usageNotRequired = true;
                return;
            }
            if (!decision.Allowed)
            {
                failure = decision.Message;
                return;
            }
            if (starting)
            {
                // The stopwatch restarts only after the service allows the start, so time before
                // confirmation is not counted.
                _creditClock.Restart();
            }
            _creditRunning = true;
            _lastCreditReport = elapsed;
            // For a start the budget is simply the remaining seconds, since elapsed is 0.
            _creditBudget = elapsed / 1000d + (decision.RemainingSeconds ?? 0);
            // Rounds up to whole minutes: 125 remaining seconds show 3 minutes.
            BannerText = $"{Math.Ceiling((decision.RemainingSeconds ?? 0) / 60)} practice minutes remaining";
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Credit usage confirmation failed.");
            failure = "Connection lost. Your interview has stopped; reconnect to use your remaining credits.";
        }
        finally
        {
            _usageGate.Release();
            _usageChecking = false;
        }
        // Ending happens after the gate is released, because EndAsync awaits StopCreditUsageAsync,
        // which waits on the same gate.
        if (failure is not null)
        {
            await EndForAccessLimitAsync(failure);
        }
    }

    /// <summary>
    /// Waits for any running check, then sends "stop" with the final stopwatch time when a run is
    /// active. Errors are only logged, and _creditRunning is always cleared, so the next check
    /// sends a new "start" under a new token.
    /// </summary>
    private async Task StopCreditUsageAsync()
    {
        _creditClock.Stop();
        await _usageGate.WaitAsync();
        try
        {
            if (!_creditRunning || _entitlement is not ICreditUsageService usage)
            {
                return;
            }
            _creditClock.Stop();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await usage.ReportUsageAsync(_creditToken, "stop", _creditClock.ElapsedMilliseconds, timeout.Token);
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Final usage report unavailable; only confirmed time is charged.");
        }
        finally
        {
            _creditRunning = false;
            _usageGate.Release();
        }
    }

    /// <summary>
    /// Only the first limit to trip ends the session, and _accessEnding is set before awaiting
    /// EndAsync so later ticks do not start another end.
    /// </summary>
    private async Task EndForAccessLimitAsync(string message)
    {
        if (_ending || _accessEnding)
        {
            return;
        }
        _accessEnding = true;
        Failure = message;
        BannerText = message;
        await EndAsync();
    }

    [RelayCommand]
    private void OpenPlans() => _navigator.OpenDashboard();

    /// <summary>
    /// Re-reads the line-count preference and redraws the overlay.
    /// </summary>
    public void ApplyTranscriptLimit()
        => RefreshVisibleTranscript();

    /// <summary>Single overlay text area contract: exactly the user's configured recent lines, newest last.</summary>
    private void RefreshVisibleTranscript()
    {
        // The preference is read on every refresh, so a changed line count applies to the next
        // line.
        var count = _preferences.Load().TranscriptLineCount;
        var lines = Transcript.Where(segment => segment.Sequence > _visibleAfterSequence)
            .Select(segment => FormatBar(segment.Speaker, segment.Text)).ToList();
        if (!string.IsNullOrWhiteSpace(PartialText))
        {
            lines.Add(PartialText);
        }
        // Keeps the newest lines, partial included. With a count of 3, five segments and a partial
        // make six lines and the last three are shown; a count of 0 leaves none and takes the
        // empty branch.
        if (lines.Count > count)
        {
            lines = lines.Skip(lines.Count - count).ToList();
        }
        VisibleTranscript.Clear();
        if (lines.Count == 0)
        {
            // A clear is a deliberate empty state, never reverted to the placeholder.
            BarTranscript = "";
            BannerText = "";
            // The placeholder appears only while nothing has been cleared; after ClearBar the
            // overlay stays empty.
            if (_visibleAfterSequence == 0)
            {
                VisibleTranscript.Add("Listening to you and the interviewer…");
                BarTranscript = "Listening to you and the interviewer…";
                BannerText = "Listening to you and the interviewer…";
            }
            return;
        }
        foreach (var line in lines)
        {
            VisibleTranscript.Add(line);
        }
        // The bar shows the newest line, and the banner shows the same line with line breaks
        // replaced by spaces.
        BarTranscript = lines[^1];
        BannerText = lines[^1].ReplaceLineEndings(" ");
    }

    /// <summary>The question the user should answer NOW: an unanswered question, else the newest interviewer line
    /// that arrived after the last answer, else the last known question. This avoids answering an old line after a
    /// newer answer closed the tracked question.</summary>
    private string LiveQuestion()
    {
        if (_questions.HasUnansweredQuestion && !string.IsNullOrWhiteSpace(_questions.CurrentQuestion))
        {
            return _questions.CurrentQuestion;
        }
        // With the last answer at sequence 12, an interviewer line at 14 is returned and one at 10
        // is skipped.
        if (!string.IsNullOrWhiteSpace(_latestInterviewer) && _latestInterviewerSequence > _answeredSequence)
        {
            return _latestInterviewer;
        }
        return _questions.CurrentQuestion ?? "";
    }

    /// <summary>
    /// Sends the last three answers, oldest first, with questions cut to 400 characters and answers
    /// to 900.
    /// </summary>
    private IReadOnlyList<string> PriorExchanges()
        => _history.TakeLast(3)
            .Select(item => $"Question: {Trim(item.Question, 400)}\nAnswer: {Trim(item.Answer, 900)}")
            .ToList();

    /// <summary>
    /// Each new answer becomes the selected one; RecentAnswers gets it at the front while _history
    /// appends it.
    /// </summary>
    private void Remember(GeneratedAnswer answer)
    {
        if (Volatile.Read(ref _storing) != 0)
        {
            // Saving has already started; this answer is not added.
            return;
        }
        _history.Add(answer);
        RecentAnswers.Insert(0, answer);
        _historyIndex = _history.Count - 1;
        ShowSelected();
    }

    private void ShowSelected()
    {
        if (_historyIndex < 0 || _historyIndex >= _history.Count)
        {
            AnswerPosition = "";
            return;
        }
        var answer = _history[_historyIndex];
        DetectedQuestion = answer.Question;
        LatestAnswer = answer.Answer;
        IsAnswerOpen = true;
        // For example, index 1 of three answers shows "2 / 3".
        AnswerPosition = $"{_historyIndex + 1} / {_history.Count}";
    }

    /// <summary>
    /// Trims whitespace, then cuts to max characters without an ellipsis, unlike DisplayQuestion;
    /// null becomes an empty string.
    /// </summary>
    private static string Trim(string? value, int max)
    {
        var trimmed = value?.Trim() ?? "";
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>
    /// Every speaker other than "System" or "Interviewer" is labelled "You".
    /// </summary>
    private static string FormatBar(string speaker, string text)
        => $"{(speaker is "System" or "Interviewer" ? "Interviewer" : "You")}: {text}";
}
