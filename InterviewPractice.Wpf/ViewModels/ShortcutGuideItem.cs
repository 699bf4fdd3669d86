namespace InterviewPractice.Wpf.ViewModels;

/// <summary>One row of the Guide panel: the keys, what they do, and a line of explanation.</summary>
public sealed record ShortcutGuideItem(string Keys, string Title, string Description);
