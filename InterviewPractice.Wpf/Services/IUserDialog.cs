namespace InterviewPractice.Wpf.Services;

/// <summary>
/// Abstraction over blocking user dialogs. Keeps confirmation flows testable — a
/// ViewModel takes a <see cref="IUserDialog"/> instead of calling
/// <see cref="System.Windows.MessageBox"/> directly.
/// </summary>
public interface IUserDialog
{
    /// <summary>Shows a yes/no confirmation; <c>true</c> means the user accepted.</summary>
    bool Confirm(string message, string title);
}
