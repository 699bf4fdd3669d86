namespace InterviewPractice.Core.Interfaces;

/// <summary>
/// Implemented by any page view-model that needs to react to navigation events.
/// OnNavigatedToAsync is called after the view is fully loaded and visible.
/// OnNavigatedFromAsync is called before leaving, allowing cleanup (e.g. stop listening).
/// </summary>
public interface INavigationAware
{
    /// <summary>
    /// Default bodies let implementers override only the hooks they need.
    /// </summary>
    Task OnNavigatedToAsync()
    {
        return Task.CompletedTask;
    }
    Task OnNavigatedFromAsync()
    {
        return Task.CompletedTask;
    }
}
