/*
 * Backs the page for editing the interview prompt settings and shows a live preview of the
 * composed system prompt. Navigation to the page loads the stored prompt and resume text into
 * bindable string fields, and the Save command validates those fields into a PromptSettings and
 * writes it back through the repository. Each field change re-raises Preview, which runs the same
 * validation and composition, so the preview shows either the composed prompt or the first
 * validation message.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class PromptViewModel : ViewModelBase, INavigationAware
{
    private readonly IProfileRepository _profiles;
    /// <summary>
    /// Resume text is kept only to compose the preview; this page never edits it, and it is
    /// refreshed on each load.
    /// </summary>
    private string? _resumeText;

    public PromptViewModel(IProfileRepository profiles, ILogger<PromptViewModel> logger) : base(logger)
    {
        _profiles = profiles;
    }

    /// <summary>
    /// Each [ObservableProperty] field generates a bindable property whose change hook re-raises
    /// Preview; years stays a string so the text box can hold invalid input until BuildPrompt
    /// parses it.
    /// </summary>
    [ObservableProperty] private string _targetRole = "";
    [ObservableProperty] private string _yearsOfExperience = "0";
    [ObservableProperty] private string _technologies = "";
    [ObservableProperty] private string _answerStyle = "";
    [ObservableProperty] private string _extraInstructions = "";
    [ObservableProperty] private string _systemPrompt = "";
    [ObservableProperty] private string _questionInstructions = "";
    [ObservableProperty] private string _feedbackInstructions = "";
    [ObservableProperty] private string _studyInstructions = "";

    /// <summary>Live preview of the composed system prompt.</summary>
    public string Preview
    {
        get
        {
            // Validation failures from BuildPrompt, and composer errors of the same exception
            // type, become the preview text instead of propagating into the binding.
            try { return PromptComposer.BuildSystemPrompt(BuildPrompt(), _resumeText); }
            catch (InterviewPracticeException ex) { return ex.Message; }
        }
    }

    /// <summary>Every field that BuildPrompt reads drives the preview.</summary>
    partial void OnTargetRoleChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnYearsOfExperienceChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnTechnologiesChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnAnswerStyleChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnExtraInstructionsChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnSystemPromptChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnQuestionInstructionsChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnFeedbackInstructionsChanged(string value) => OnPropertyChanged(nameof(Preview));
    partial void OnStudyInstructionsChanged(string value) => OnPropertyChanged(nameof(Preview));

    /// <summary>
    /// Every navigation reloads from the repository, so unsaved edits on this page are overwritten.
    /// </summary>
    public Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>
    /// The toolkit generates a SaveCommand from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() =>
        RunBusyAsync(async cancellationToken =>
        {
            // BuildPrompt throws before SavePromptAsync runs, so an invalid form is never saved.
            var prompt = BuildPrompt();
            await _profiles.SavePromptAsync(prompt, cancellationToken);
            SetStatus("Prompt saved. Mock interviews and study answers will use it.");
        }, nameof(SaveAsync));

    private async Task LoadAsync() => await RunBusyAsync(async cancellationToken =>
    {
        var prompt = await _profiles.GetPromptAsync(cancellationToken);
        var resume = await _profiles.GetResumeAsync(cancellationToken);
        // The resume setting raises no notification, so the explicit Preview refresh below is what
        // picks up a changed resume when the loaded field values equal the current ones and their
        // setters stay silent.
        _resumeText = resume?.ExtractedText;
        TargetRole = prompt.TargetRole;
        YearsOfExperience = prompt.YearsOfExperience.ToString();
        Technologies = prompt.Technologies;
        AnswerStyle = prompt.AnswerStyle;
        ExtraInstructions = prompt.ExtraInstructions;
        SystemPrompt = prompt.SystemPrompt;
        QuestionInstructions = prompt.QuestionInstructions;
        FeedbackInstructions = prompt.FeedbackInstructions;
        StudyInstructions = prompt.StudyInstructions;
        OnPropertyChanged(nameof(Preview));
        SetStatus(null);
    }, nameof(LoadAsync));

    /// <summary>
    /// Checks run in a fixed order and the first failure wins; Technologies and ExtraInstructions
    /// are optional but still trimmed.
    /// </summary>
    private PromptSettings BuildPrompt()
    {
        if (string.IsNullOrWhiteSpace(TargetRole)) throw new InterviewPracticeException("Target role is required.");
        // int.TryParse accepts surrounding whitespace, so " 5 " gives 5, while "abc", "-1" or "61"
        // all fail this check.
        if (!int.TryParse(YearsOfExperience, out var years) || years < 0 || years > 60)
            throw new InterviewPracticeException("Years of experience is required (0 to 60).");
        if (string.IsNullOrWhiteSpace(AnswerStyle)) throw new InterviewPracticeException("Answer style is required.");
        if (string.IsNullOrWhiteSpace(SystemPrompt)) throw new InterviewPracticeException("System prompt is required.");
        if (string.IsNullOrWhiteSpace(QuestionInstructions)) throw new InterviewPracticeException("Question instructions are required.");
        if (string.IsNullOrWhiteSpace(FeedbackInstructions)) throw new InterviewPracticeException("Feedback instructions are required.");
        if (string.IsNullOrWhiteSpace(StudyInstructions)) throw new InterviewPracticeException("Study instructions are required.");

        return new PromptSettings
        {
            TargetRole = TargetRole.Trim(),
            YearsOfExperience = years,
            Technologies = Technologies.Trim(),
            AnswerStyle = AnswerStyle.Trim(),
            ExtraInstructions = ExtraInstructions.Trim(),
            SystemPrompt = SystemPrompt.Trim(),
            QuestionInstructions = QuestionInstructions.Trim(),
            FeedbackInstructions = FeedbackInstructions.Trim(),
            StudyInstructions = StudyInstructions.Trim()
        };
    }
}
