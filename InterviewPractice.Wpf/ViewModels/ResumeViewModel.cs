/*
 * Backs the resume page, which shows the stored resume and lets the user upload a new PDF or DOCX.
 * Navigation loads the saved resume or resets the fields to the empty state; upload picks a file,
 * parses it, saves it, and then shows it. Apply is the shared step that fills the display fields
 * and refreshes the computed character count.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class ResumeViewModel : ViewModelBase, INavigationAware
{
    private readonly IResumeParser _parser;
    private readonly IProfileRepository _profiles;
    private readonly IFilePicker _filePicker;

    public ResumeViewModel(IResumeParser parser, IProfileRepository profiles, IFilePicker filePicker, ILogger<ResumeViewModel> logger) : base(logger)
    {
        _parser = parser;
        _profiles = profiles;
        _filePicker = filePicker;
    }

    [ObservableProperty] private string _fileName = "No resume uploaded";
    [ObservableProperty] private string _extractedText = "";
    [ObservableProperty] private string _updatedAtText = "";
    [ObservableProperty] private bool _hasResume;

    /// <summary>
    /// Computed, so it is never raised by the toolkit and must be notified by hand; 12345
    /// characters shows as "12,345 characters" under an English culture.
    /// </summary>
    public string CharacterCount => HasResume ? $"{ExtractedText.Length:N0} characters" : "";

    public Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private Task UploadAsync() =>
        RunBusyAsync(async cancellationToken =>
        {
            var path = _filePicker.PickOpenFile("Upload resume", "Resume files|*.pdf;*.docx|PDF|*.pdf|Word|*.docx");
            // A null path means the picker was cancelled, so nothing changes.
            if (path is null) return;

            SetStatus("Reading resume...");
            // If parsing or saving throws, Apply is skipped and the previous resume stays on
            // screen.
            var resume = await _parser.ParseAsync(path, cancellationToken);
            await _profiles.SaveResumeAsync(resume, cancellationToken);
            Apply(resume.FileName, resume.ExtractedText, resume.UpdatedAt);
            SetStatus(resume.WasTruncated
                ? "Resume saved. The stored text was truncated because the document is very long."
                : "Resume saved. It will be used as context for practice questions and feedback.");
        }, nameof(UploadAsync));

    private Task LoadAsync() => RunBusyAsync(async cancellationToken =>
    {
        var resume = await _profiles.GetResumeAsync(cancellationToken);
        // No stored resume restores the defaults and prompts the user to upload.
        if (resume is null)
        {
            HasResume = false;
            FileName = "No resume uploaded";
            ExtractedText = "";
            UpdatedAtText = "";
            OnPropertyChanged(nameof(CharacterCount));
            SetStatus("Upload a PDF or DOCX resume to personalize practice.");
            return;
        }
        Apply(resume.FileName, resume.ExtractedText, resume.UpdatedAt);
        SetStatus(null);
    }, nameof(LoadAsync));

    private void Apply(string fileName, string text, DateTimeOffset updatedAt)
    {
        FileName = fileName;
        ExtractedText = text;
        // "g" is the short date and short time pattern of the current culture, applied after
        // converting to local time.
        UpdatedAtText = "Updated " + updatedAt.ToLocalTime().ToString("g");
        HasResume = true;
        OnPropertyChanged(nameof(CharacterCount));
    }
}
