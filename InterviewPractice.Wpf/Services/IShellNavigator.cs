using InterviewPractice.Core.Models;

namespace InterviewPractice.Wpf.Services;

/// <summary>
/// Abstraction over the shell that ViewModels use to change screens or open overlays,
/// so they never reference the concrete shell window.
/// </summary>
public interface IShellNavigator
{
    /// <summary>Opens the sign-in screen.</summary>
    void ShowSignIn();

    /// <summary>Opens the history screen.</summary>
    void ShowHistory();

    /// <summary>Opens the setup screen for a session.</summary>
    void ShowSetup(InterviewSession? session = null);

    /// <summary>Opens the active screen for a session.</summary>
    void ShowActive(InterviewSession session);

    /// <summary>Opens the transcript of a previously-saved session.</summary>
    void ShowTranscript(Guid sessionId);

    /// <summary>Opens the credits screen.</summary>
    void ShowCredits();

    /// <summary>Opens the settings.</summary>
    void ShowSettings();

    /// <summary>Dismisses the open overlay.</summary>
    void CloseOverlay();

    /// <summary>Opens the dashboard.</summary>
    void OpenDashboard();
}
