/*
 * Drives a three-step setup for an interview practice session: step 1 gathers the job details,
 * resume, supporting documents and response language, step 2 the model, answer style and
 * instructions, and step 3 saves a draft, checks entitlement and connects audio. Form edits live
 * in observable properties and are copied into Session by ApplyToSession on Next, Back and Create,
 * so Session only reflects the form after one of those. LoadAsync must run first: it checks for a
 * signed-in user, adopts or builds the session, fills the form and loads the user's resumes and
 * documents. Connecting moves the stored status to Ready, then to Ongoing once capture starts, or
 * to Failed if any step throws, and opens the active view only on success.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Telemetry;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class SessionSetupViewModel : ViewModelBase
{
    private readonly IAuthenticationService _auth;
    private readonly IInterviewSessionRepository _sessions;
    private readonly ILocalResourceRepository _resources;
    private readonly IProfileRepository _profiles;
    private readonly IResumeParser _parser;
    private readonly IFilePicker _files;
    private readonly IEntitlementService _entitlement;
    private readonly IAiSettingsStore _aiSettings;
    private readonly IAiModelCatalog _catalog;
    private readonly IUiPreferencesStore _preferences;
    private readonly IAudioCaptureSession _audio;
    private readonly IShellNavigator _navigator;
    private readonly IAppTelemetry _telemetry;
    /// <summary>
    /// Set only while LoadAsync swaps the model list and selection, so OnSelectedModelChanged does
    /// not write ModelName partway through; LoadAsync then sets ModelName once itself.
    /// </summary>
    private bool _applyingModel;

    /// <summary>
    /// Replaced as a whole by LoadAsync; the form's values reach it only through ApplyToSession.
    /// </summary>
    public InterviewSession Session { get; private set; } = new();
    public ObservableCollection<StoredResource> Resumes { get; } = [];
    public ObservableCollection<StoredResource> Documents { get; } = [];
    /// <summary>
    /// Holds items from Documents, matched by Id; ReloadResourcesAsync rebuilds it from the
    /// instances it has just added to Documents.
    /// </summary>
    public ObservableCollection<StoredResource> SelectedDocuments { get; } = [];
    public IReadOnlyList<InterviewSessionType> SessionTypes { get; } = Enum.GetValues<InterviewSessionType>();
    public IReadOnlyList<AnswerStyle> AnswerStyles { get; } = Enum.GetValues<AnswerStyle>();
    [ObservableProperty] private IReadOnlyList<AiModelOption> _models = [];
    /// <summary>
    /// 1 is details, 2 is advanced settings, 3 is connect; the Is* properties below are derived
    /// from it.
    /// </summary>
    [ObservableProperty] private int _step = 1;
    [ObservableProperty] private InterviewSessionType _sessionType;
    [ObservableProperty] private string _jobUrl = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _targetRole = "";
    [ObservableProperty] private string _jobDescription = "";
    [ObservableProperty] private StoredResource? _selectedResume;
    [ObservableProperty] private bool _skipResume;
    [ObservableProperty] private string _language = "English";
    [ObservableProperty] private string _modelName = "";
    /// <summary>
    /// Holds the catalog default only until LoadAsync applies the session's or the saved settings'
    /// model.
    /// </summary>
    [ObservableProperty] private AiModelOption _selectedModel = AiModelCatalog.Default;
    [ObservableProperty] private AnswerStyle _answerStyle;
    [ObservableProperty] private string _aiInstructions = "";
    [ObservableProperty] private bool _autoGenerateAnswers;
    [ObservableProperty] private bool _saveTranscript = true;
    [ObservableProperty] private string _entitlementMessage = "";
    [ObservableProperty] private string _resourceMessage = "";

    public SessionSetupViewModel(
        IAuthenticationService auth,
        IInterviewSessionRepository sessions,
        ILocalResourceRepository resources,
        IProfileRepository profiles,
        IResumeParser parser,
        IFilePicker files,
        IEntitlementService entitlement,
        IAiSettingsStore aiSettings,
        IAiModelCatalog catalog,
        IUiPreferencesStore preferences,
        IAudioCaptureSession audio,
        IShellNavigator navigator,
        IAppTelemetry telemetry,
        ILogger<SessionSetupViewModel> logger)
        : base(logger)
    {
        _auth = auth;
        _sessions = sessions;
        _resources = resources;
        _profiles = profiles;
        _parser = parser;
        _files = files;
        _entitlement = entitlement;
        _aiSettings = aiSettings;
        _catalog = catalog;
        // Filled here so the list is not empty before LoadAsync, which replaces it with the
        // options from Choices.
        Models = catalog.Models;
        _preferences = preferences;
        _audio = audio;
        _navigator = navigator;
        _telemetry = telemetry;
    }

    /// <summary>
    /// These have no backing fields, so OnStepChanged raises their change notifications whenever
    /// Step changes.
    /// </summary>
    public bool IsDetails => Step == 1;
    public bool IsAdvanced => Step == 2;
    public bool IsConnect => Step == 3;

    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsDetails));
        OnPropertyChanged(nameof(IsAdvanced));
        OnPropertyChanged(nameof(IsConnect));
    }

    /// <summary>
    /// A model picked in the view copies its ModelId into ModelName; during LoadAsync the flag
    /// suppresses this.
    /// </summary>
    partial void OnSelectedModelChanged(AiModelOption value)
    {
        if (!_applyingModel) ModelName = value.ModelId;
    }

    /// <summary>
    /// A null session starts a new one; with no signed-in user it shows sign-in and returns before
    /// any state is changed.
    /// </summary>
    public async Task LoadAsync(InterviewSession? session)
    {
        var user = _auth.GetCurrentUser();
        if (user is null) { _navigator.ShowSignIn(); return; }

        // A new session is owned by the current user, starts with the model from the saved AI
        // settings and answers in English.
        Session = session ?? new InterviewSession
        {
            OwnerUserId = user.Id,
            ModelName = _aiSettings.Load().Model,
            ResponseLanguage = "English"
        };
        SessionType = Session.SessionType;
        JobUrl = Session.JobPostingUrl;
        Company = Session.Company;
        TargetRole = Session.TargetRole;
        JobDescription = Session.JobDescription;
        // A blank stored language falls back to English rather than leaving the field empty.
        Language = string.IsNullOrWhiteSpace(Session.ResponseLanguage) ? "English" : Session.ResponseLanguage;
        var ai = _aiSettings.Load();
        // The session's own model wins; only when it is blank is the saved settings model used,
        // e.g. a blank ModelName with settings model "m" calls Choices("m", baseUrl).
        var selectedModelName = string.IsNullOrWhiteSpace(Session.ModelName) ? ai.Model : Session.ModelName;
        var choices = _catalog.Choices(selectedModelName, ai.BaseUrl);
        // The flag covers both assignments, so neither the new list nor the new selection triggers
        // a ModelName write before the final selection is known.
        _applyingModel = true;
        Models = choices.Options;
        SelectedModel = choices.Selected;
        _applyingModel = false;
        // Written after the flag is cleared, so ModelName always matches the selection Choices
        // returned.
        ModelName = choices.Selected.ModelId;
        AnswerStyle = Session.AnswerStyle;
        AiInstructions = Session.AiInstructions;
        AutoGenerateAnswers = Session.AutoGenerateAnswers;
        SaveTranscript = Session.SaveTranscript;
        // Every load starts the wizard on the details step with resume skipping off.
        SkipResume = false;
        Step = 1;
        // Picks from an earlier load are cleared, so the reload selects this session's saved
        // documents and an earlier resume is not carried into it.
        SelectedResume = null;
        SelectedDocuments.Clear();
        await ReloadResourcesAsync();
        // If the stored resume is no longer listed, SelectedResume stays null and Next will
        // block until one is chosen.
        if (Session.ResumeId is { } resumeId)
        {
            SelectedResume = Resumes.FirstOrDefault(resume => resume.Id == resumeId);
        }

        // Only a new session is prefilled, and PrefillFromPracticePromptAsync only writes fields
        // that are still blank.
        if (session is null)
            await PrefillFromPracticePromptAsync();
    }

    /// <summary>
    /// Copies the target role and system prompt from the profile's practice prompt into blank
    /// fields; any failure is logged at debug level and ignored, so setup still opens without the
    /// prefill.
    /// </summary>
    private async Task PrefillFromPracticePromptAsync()
    {
        try
        {
            var current = await _profiles.GetPromptAsync();
            if (string.IsNullOrWhiteSpace(TargetRole) && !string.IsNullOrWhiteSpace(current.TargetRole))
                TargetRole = current.TargetRole;
            if (string.IsNullOrWhiteSpace(AiInstructions) && !string.IsNullOrWhiteSpace(current.SystemPrompt))
                AiInstructions = current.SystemPrompt;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Practice prompt could not be used to prefill session setup.");
        }
    }

    [RelayCommand]
    private async Task RefreshResourcesAsync() => await ReloadResourcesAsync();

    [RelayCommand]
    private async Task UploadResumeAsync()
    {
        // A null path means the dialog was cancelled, and nothing happens.
        var path = _files.PickOpenFile("Resume", "Resume|*.pdf;*.docx;*.txt");
        if (path is null) return;
        var user = _auth.GetCurrentUser();
        if (user is null) return;
        try
        {
            // ReadDocumentAsync reports unsupported or unreadable files as
            // InterviewPracticeException, which the catch below turns into ResourceMessage; other
            // exception types are not caught here.
            var text = await ReadDocumentAsync(path);
            var saved = await _resources.AddResumeAsync(user.Id, path, text);
            // The list is reloaded before selecting, so SelectedResume is the matching instance
            // from Resumes rather than the object returned by the save.
            await ReloadResourcesAsync();
            SelectedResume = Resumes.FirstOrDefault(resume => resume.Id == saved.Id);
            // Clears any earlier upload error once this upload has succeeded.
            ResourceMessage = "";
        }
        catch (InterviewPracticeException ex) { ResourceMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task UploadDocumentAsync()
    {
        var path = _files.PickOpenFile("Supporting document", "Documents|*.pdf;*.docx;*.txt");
        if (path is null) return;
        var user = _auth.GetCurrentUser();
        if (user is null) return;
        try
        {
            var text = await ReadDocumentAsync(path);
            var saved = await _resources.AddDocumentAsync(user.Id, path, text);
            await ReloadResourcesAsync();
            // The reload keeps the earlier selection by Id, so only the new document needs adding,
            // and the Id check stops a duplicate entry.
            var match = Documents.FirstOrDefault(document => document.Id == saved.Id);
            if (match is not null && SelectedDocuments.All(document => document.Id != match.Id))
                SelectedDocuments.Add(match);
            ResourceMessage = "";
        }
        catch (InterviewPracticeException ex) { ResourceMessage = ex.Message; }
    }

    [RelayCommand]
    private void SelectDocument(StoredResource? document)
    {
        // Duplicates are detected by Id, so a second pick of the same document leaves the
        // selection unchanged.
        if (document is not null && SelectedDocuments.All(item => item.Id != document.Id)) SelectedDocuments.Add(document);
    }

    [RelayCommand]
    private void RemoveDocument(StoredResource? document)
    {
        if (document is not null) SelectedDocuments.Remove(document);
    }

    [RelayCommand]
    private void CancelSetup() => _navigator.ShowHistory();

    [RelayCommand]
    private void Next()
    {
        // Checks run in this order (role, description, resume, language), the first failure is
        // shown as an error, and the view stays on step 1.
        if (string.IsNullOrWhiteSpace(TargetRole))
        { SetStatus("Please enter the target role.", true); return; }
        if (string.IsNullOrWhiteSpace(JobDescription))
        { SetStatus("Please paste the job description so answers match the role.", true); return; }
        if (SelectedResume is null)
        { SetStatus("Please upload or select a resume before continuing.", true); return; }
        if (string.IsNullOrWhiteSpace(Language))
        { SetStatus("Please choose a response language.", true); return; }

        // The old error is cleared and the form is copied into Session before moving to step 2.
        SetStatus(null, false);
        ApplyToSession();
        Step = 2;
    }

    [RelayCommand]
    private void Back()
    {
        // Edits on the current step are kept in Session before leaving it; from step 3 this goes
        // to 2, from step 2 or 1 it goes to 1.
        ApplyToSession();
        Step = Step == 3 ? 2 : 1;
        SetStatus(null, false);
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // Instructions are required before anything is saved, so an empty prompt never reaches the
        // draft.
        if (string.IsNullOrWhiteSpace(AiInstructions))
        {
            SetStatus("Please add a short system prompt for how answers should sound.", true);
            return;
        }

        // The work runs with the cancellation token RunBusyAsync passes to this delegate.
        await RunBusyAsync(async cancellationToken =>
        {
            ApplyToSession();
            // The session is saved as a Draft with a title built from role and company before
            // entitlement is evaluated, so the evaluation sees the saved session.
            Session.Status = InterviewSessionStatus.Draft;
            Session.Title = InterviewSession.CreateTitle(Session.TargetRole, Session.Company);
            await _sessions.SaveDraftAsync(Session, cancellationToken);
            var decision = await _entitlement.EvaluateAsync(Session, cancellationToken);
            // The entitlement message is shown on step 3 whatever the decision, since creating a
            // draft is never blocked here.
            EntitlementMessage = decision.Message;
            Step = 3;
            var user = _auth.GetCurrentUser();
            // A missing user or an Id that is not a Guid leaves userId null in the telemetry
            // event.
            Guid? userId = Guid.TryParse(user?.Id, out var parsedId) ? parsedId : null;
            _telemetry.Track(new AppTelemetryEvent(
                AppTelemetryNames.Categories.Session, AppTelemetryNames.Actions.SessionCreate, AppTelemetryNames.Outcomes.Success, "Practice session draft created",
                userId, user?.Email,
                Properties: new Dictionary<string, object?>
                {
                    ["sessionId"] = Session.Id.ToString("D"),
                    ["sessionType"] = Session.SessionType,
                    ["role"] = Session.TargetRole,
                    ["user.segment"] = decision.Kind switch
                    {
                        EntitlementKind.Paid => "paid",
                        EntitlementKind.Free => "free",
                        _ => "expired"
                    }
                }));
        });
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        await RunBusyAsync(async cancellationToken =>
        {
            var user = _auth.GetCurrentUser();
            // Thrown inside the busy block, so the connect stops before any access check or status
            // change.
            if (user is null) throw new InterviewPracticeException("Please sign in again, then connect.");
            // Access is decided here; the message is shown whether or not connecting is allowed.
            var decision = await _entitlement.BeginInterviewAccessAsync(Session, cancellationToken);
            EntitlementMessage = decision.Message;
            Guid? userId = Guid.TryParse(user.Id, out var parsedId) ? parsedId : null;
            // A denied connect changes no status and starts no audio; the segment is always
            // "expired" here, while the actual kind is sent as access.kind.
            if (!decision.CanConnect)
            {
                _telemetry.Track(new AppTelemetryEvent(
                    AppTelemetryNames.Categories.Session, AppTelemetryNames.Actions.InterviewConnect, AppTelemetryNames.Outcomes.Denied, "Interview connect denied",
                    userId, user.Email, decision.Message,
                    Properties: new Dictionary<string, object?>
                    {
                        ["sessionId"] = Session.Id.ToString("D"),
                        ["user.segment"] = "expired",
                        ["access.kind"] = decision.Kind.ToString()
                    }));
                // The denial is shown as an error and the view stays on step 3.
                SetStatus(decision.Message + " You can choose a plan on the website whenever you are ready.", true);
                return;
            }
            try
            {
                // Ready is written before devices are checked, so any later failure moves
                // it to Failed in the catch block.
                await _sessions.UpdateStatusAsync(Session.Id, InterviewSessionStatus.Ready, cancellationToken);
                var sources = _audio.ListSources();
                var preferences = _preferences.Load();
                // The microphone is used when any available one is listed; loopback additionally
                // needs the preference enabled. For example, no available microphone with loopback
                // turned off throws below, and the session ends as Failed.
                var useMicrophone = sources.Any(source => source.Kind == AudioSourceKind.Microphone && source.IsAvailable);
                var useLoopback = preferences.LoopbackEnabled
                    && sources.Any(source => source.Kind == AudioSourceKind.Loopback && source.IsAvailable);
                if (!useMicrophone && !useLoopback)
                    throw new InterviewPracticeException("No microphone or system audio was found. Check your Windows sound settings.");
                // The preferred microphone Id from the preferences is passed along with which
                // sources to capture.
                await _audio.StartAsync(new AudioStartRequest
                {
                    UseMicrophone = useMicrophone,
                    UseLoopback = useLoopback,
                    MicrophoneId = preferences.MicrophoneId
                }, cancellationToken);
                // The stored status is updated before the in-memory copy, so Session only reads
                // Ongoing once the save has succeeded.
                await _sessions.UpdateStatusAsync(Session.Id, InterviewSessionStatus.Ongoing, cancellationToken);
                Session.Status = InterviewSessionStatus.Ongoing;
                _telemetry.Track(new AppTelemetryEvent(
                    AppTelemetryNames.Categories.Session, AppTelemetryNames.Actions.InterviewConnect, AppTelemetryNames.Outcomes.Success, "Interview connected",
                    userId, user.Email,
                    Properties: new Dictionary<string, object?>
                    {
                        ["sessionId"] = Session.Id.ToString("D"),
                        ["sessionType"] = Session.SessionType,
                        ["user.segment"] = decision.Kind == EntitlementKind.Paid ? "paid" : "free",
                        ["useMicrophone"] = useMicrophone,
                        ["useLoopback"] = useLoopback
                    }));
                // Navigation is last, so it only happens once capture has started and Ongoing is
                // saved.
                _navigator.ShowActive(Session);
            }
            catch (Exception exception)
            {
                // Stop is called even when the failure came before capture started, such as a
                // failed Ready update or missing devices.
                _audio.Stop();
                try
                {
                    // Uses CancellationToken.None so a cancelled connect still records Failed
                    // instead of leaving the session stuck at Ready.
                    await _sessions.UpdateStatusAsync(Session.Id, InterviewSessionStatus.Failed, CancellationToken.None);
                    // Changed only after the save succeeds; if the save throws, the warning below
                    // is logged and the original exception still wins.
                    Session.Status = InterviewSessionStatus.Failed;
                }
                catch (Exception statusException)
                {
                    Logger.LogWarning(statusException, "Failed session status could not be saved for {SessionId}.", Session.Id);
                }
                _telemetry.Track(new AppTelemetryEvent(
                    AppTelemetryNames.Categories.Session, AppTelemetryNames.Actions.InterviewConnect, AppTelemetryNames.Outcomes.Failure, "Interview connect failed",
                    userId, user.Email, exception.GetType().Name,
                    Properties: new Dictionary<string, object?>
                    {
                        ["sessionId"] = Session.Id.ToString("D"),
                        ["exceptionType"] = exception.GetType().Name
                    }));
                // Rethrown after recording, so the original exception leaves this delegate
                // unchanged.
                throw;
            }
        });
    }

    [RelayCommand]
    private void OpenPlans() => _navigator.OpenDashboard();

    /// <summary>
    /// Copies the form into Session: text is trimmed, a blank language becomes English, document
    /// Ids follow the selection order, and the owner is filled only when still blank, becoming ""
    /// if no one is signed in.
    /// </summary>
    private void ApplyToSession()
    {
        Session.SessionType = SessionType;
        Session.JobPostingUrl = JobUrl.Trim();
        Session.Company = Company.Trim();
        Session.TargetRole = TargetRole.Trim();
        Session.JobDescription = JobDescription.Trim();
        Session.ResumeId = SelectedResume?.Id;
        Session.DocumentIds = SelectedDocuments.Select(document => document.Id).ToList();
        Session.ResponseLanguage = string.IsNullOrWhiteSpace(Language) ? "English" : Language.Trim();
        // The model comes from SelectedModel, not from the ModelName text field.
        Session.ModelName = SelectedModel.ModelId;
        Session.AnswerStyle = AnswerStyle;
        Session.AiInstructions = AiInstructions.Trim();
        Session.AutoGenerateAnswers = AutoGenerateAnswers;
        Session.SaveTranscript = SaveTranscript;
        if (string.IsNullOrWhiteSpace(Session.OwnerUserId))
            Session.OwnerUserId = _auth.GetCurrentUser()?.Id ?? "";
    }

    /// <summary>
    /// Does nothing when signed out. The document selection is kept by Id across the reload, and
    /// when it is empty the session's saved DocumentIds are used instead; for example, a selection
    /// {A} with a listing [A, B] gives [A], and ids no longer listed are dropped.
    /// </summary>
    private async Task ReloadResourcesAsync()
    {
        var user = _auth.GetCurrentUser();
        if (user is null) return;
        var resumes = await _resources.ListResumesAsync(user.Id);
        var documents = await _resources.ListDocumentsAsync(user.Id);
        Resumes.Clear();
        foreach (var resume in resumes) Resumes.Add(resume);
        var selectedIds = SelectedDocuments.Select(document => document.Id).ToHashSet();
        // This fallback is what reselects the session's saved documents after LoadAsync clears the
        // selection.
        if (selectedIds.Count == 0) selectedIds = Session.DocumentIds.ToHashSet();
        Documents.Clear();
        SelectedDocuments.Clear();
        foreach (var document in documents)
        {
            Documents.Add(document);
            if (selectedIds.Contains(document.Id)) SelectedDocuments.Add(document);
        }
        // The message is only set, never cleared, here; a later successful upload clears it.
        if (Resumes.Count == 0)
            ResourceMessage = "No resumes yet. Upload one to continue.";
    }

    /// <summary>
    /// Picks the reader by extension, ignoring case: .txt is read directly, .pdf and .docx go
    /// through the parser, so "CV.PDF" is parsed, and anything else throws.
    /// </summary>
    private async Task<string> ReadDocumentAsync(string path)
    {
        var extension = Path.GetExtension(path);
        if (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            // A locked or unreadable file is reported like any other unusable file, in
            // ResourceMessage.
            try { return await File.ReadAllTextAsync(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Wrapped with the original as inner exception so the upload commands show this
                // message instead of failing.
                throw new InterviewPracticeException("The file could not be read. Close it in other programs and try again.", exception);
            }
        }
        if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
            return (await _parser.ParseAsync(path)).ExtractedText;
        // Reached for any other extension, including a path with none, since Path.GetExtension
        // then returns an empty string that matches no case.
        throw new InterviewPracticeException("Please use a PDF, Word (.docx), or text (.txt) file.");
    }
}
