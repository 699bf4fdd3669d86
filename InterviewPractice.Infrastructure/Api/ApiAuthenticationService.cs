/*
 * Signs a user in through MelneNixApiClient and keeps the resulting profile in memory for the rest
 * of the process. SignInAsync replaces that profile only on success, GetCurrentUser reads it, and
 * SignOut clears it. Sign-out is local first; the remote logout runs in the background, so a
 * failed server call never restores the user. The dashboard address is read from UI preferences on
 * every call.
 */
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.Api;

public sealed class ApiAuthenticationService(MelneNixApiClient api, IUiPreferencesStore preferences,
    ILogger<ApiAuthenticationService> logger) : IAuthenticationService
{
    /// <summary>
    /// Only SignInAsync sets a user here; if LoginAsync throws, the previous user stays in place.
    /// </summary>
    private UserProfile? _current;

    public UserProfile? GetCurrentUser() => _current;

    public async Task<UserProfile> SignInAsync(string email, string password, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            logger.LogWarning("WPF authentication service rejected incomplete credentials.");
            throw new InterviewPracticeException("Enter your email and password to sign in.");
        }

        // Only the domain part of the address is logged, never the full email.
        logger.LogInformation("WPF authentication service sign-in started. EmailDomain={EmailDomain}", EmailDomain(email));
        // The email is trimmed but the password is sent exactly as typed.
        var response = await api.LoginAsync(email.Trim(), password, cancellationToken);
        _current = ToProfile(response.User);
        logger.LogInformation("WPF authentication service sign-in completed. UserId={UserId}", _current.Id);
        return _current;
    }

    public void SignOut()
    {
        logger.LogInformation("WPF authentication service sign-out started.");
        _current = null;
        // The task is discarded, so SignOut returns before the server answers; SignOutRemoteAsync
        // catches every exception itself, so none goes unobserved.
        _ = SignOutRemoteAsync();
    }

    public Uri? GetDashboardUri()
    {
        var dashboard = preferences.Load().DashboardUrl;
        if (string.IsNullOrWhiteSpace(dashboard)) dashboard = "https://dashboard.example";
        // Anything that is not an absolute http or https address, such as a bare host name, yields
        // null rather than a Uri.
        return Uri.TryCreate(dashboard.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }

    private async Task SignOutRemoteAsync()
    {
        try { await api.LogoutAsync(CancellationToken.None); }
        catch { logger.LogWarning("WPF remote sign-out failed; local sign-out was still completed."); }
    }

    private static UserProfile ToProfile(ApiLoginUser user) => new()
    {
        Id = user.Id,
        Email = user.Email,
        DisplayName = string.IsNullOrWhiteSpace(user.Name) ? user.Email : user.Name,
        Kind = ParseKind(user.Role)
    };

    /// <summary>
    /// Any role other than "Google" (case-insensitive), including empty, maps to Account.
    /// </summary>
    private static AuthenticationKind ParseKind(string role)
        => string.Equals(role, "Google", StringComparison.OrdinalIgnoreCase)
            ? AuthenticationKind.Google
            : AuthenticationKind.Account;

    private static string EmailDomain(string? email)
    {
        var index = email?.LastIndexOf('@') ?? -1;
        return index < 0 || index >= email!.Length - 1 ? "unknown" : email[(index + 1)..].ToLowerInvariant();
    }
}
