namespace InterviewPractice.Wpf.Services;

/// <summary>
/// Lets a practice page switch to another page by key. The practice shell attaches its own switch
/// when it is created; before that a request does nothing.
/// </summary>
public sealed class AppNavigator
{
    private Func<string, Task>? _goTo;

    public void Attach(Func<string, Task> goTo) => _goTo = goTo;

    public Task GoToAsync(string key) => _goTo?.Invoke(key) ?? Task.CompletedTask;
}
