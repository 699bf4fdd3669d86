using CommunityToolkit.Mvvm.ComponentModel;
using InterviewPractice.Core.Exceptions;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

/// <summary>
/// Shared page state: a busy flag, one status line and how a failed command is reported. Only an
/// InterviewPracticeException's own message reaches the page; anything else gets a generic line.
/// </summary>
public abstract partial class ViewModelBase(ILogger logger) : ObservableObject
{
    private const string GenericError = "Something went wrong. Please try again.";

    protected ILogger Logger { get; } = logger;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isError;

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    partial void OnIsBusyChanged(bool value) => OnCommandsNeedRefresh();

    protected void SetStatus(string? message = null, bool isError = false)
    {
        StatusMessage = message?.Trim() ?? "";
        IsError = isError && HasStatus;
    }

    protected async Task RunBusyAsync(Func<CancellationToken, Task> action, string? operation = null)
    {
        IsBusy = true;
        try
        {
            await action(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (InterviewPracticeException exception)
        {
            Logger.LogWarning(exception, "{Operation} failed.", operation ?? GetType().Name);
            SetStatus(FriendlyError(exception.Message), true);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed.", operation ?? GetType().Name);
            SetStatus(GenericError, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>A message fit for the page: the given text, or the generic line when there is none.</summary>
    protected static string FriendlyError(string? message) => string.IsNullOrWhiteSpace(message) ? GenericError : message.Trim();

    /// <summary>Pages whose commands depend on IsBusy re-query them here.</summary>
    protected virtual void OnCommandsNeedRefresh()
    {
    }
}
