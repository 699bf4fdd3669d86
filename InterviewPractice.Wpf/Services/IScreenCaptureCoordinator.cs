using InterviewPractice.Core.Models;

namespace InterviewPractice.Wpf.Services;

/// <summary>
/// Coordinates taking a screenshot of the screen.
/// </summary>
public interface IScreenCaptureCoordinator
{
    /// <summary>
    /// Returns the captured image asynchronously, so callers await it rather than blocking the UI
    /// thread.
    /// </summary>
    Task<ScreenshotImage> CaptureAsync();
}
