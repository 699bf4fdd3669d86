/*
 * Signs the user in with the typed email and the view's password, records the outcome in telemetry
 * and, on success, moves the shell to the history page. A failure is recorded and then rethrown to
 * RunBusyAsync, which puts a message on the page. Cancellation skips both the telemetry and the
 * message.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class SignInViewModel(
    IAuthenticationService auth,
    ShellViewModel shell,
    IAppTelemetry telemetry,
    ILogger<SignInViewModel> logger) : ViewModelBase(logger)
{
    [ObservableProperty] private string _email = "";

    public void Reset()
    {
        Email = "";
        SetStatus();
    }

    /// <summary>Shows why the user is back here, such as an expired session.</summary>
    public void ShowMessage(string message) => SetStatus(message, true);

    /// <summary>The password comes from the view's PasswordBox, which WPF does not let a binding read.</summary>
    [RelayCommand]
    private Task SignInAsync(object? passwordSource) => RunBusyAsync(async cancellationToken =>
    {
        // Anything other than a PasswordBox gives an empty password, and that empty password is
        // still sent to the service.
        var password = (passwordSource as PasswordBox)?.Password ?? "";
        try
        {
            var user = await auth.SignInAsync(Email, password, cancellationToken);
            // A user id that is not a Guid is tracked with no id instead of failing the sign-in.
            telemetry.Track(new AppTelemetryEvent(AppTelemetryNames.Categories.Auth, AppTelemetryNames.Actions.SignIn,
                AppTelemetryNames.Outcomes.Success, "User signed in", Guid.TryParse(user.Id, out var id) ? id : null, user.Email));
            shell.Email = user.Email;
            shell.DismissStartupUpdateNotice();
            shell.ShowHistory();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An InterviewPracticeException counts as Invalid, and any other exception counts as
            // Failure.
            telemetry.Track(new AppTelemetryEvent(AppTelemetryNames.Categories.Auth, AppTelemetryNames.Actions.SignIn,
                exception is InterviewPracticeException ? AppTelemetryNames.Outcomes.Invalid : AppTelemetryNames.Outcomes.Failure,
                "Sign-in failed", ErrorClass: exception.GetType().Name));
            throw;
        }
        finally
        {
            // This runs after success, failure and cancellation alike, so the password never stays
            // in the box.
            if (passwordSource is PasswordBox box) box.Clear();
        }
    }, nameof(SignInAsync));
}
