using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.Api;

/// <summary>
/// The one HTTP client for the app's web service. Every repository goes through it, so the bearer
/// token, the version headers, the one-time refresh and the error messages apply to all calls.
/// </summary>
public sealed class MelneNixApiClient
{
    private const string Prefix = "api/v1/wpf/";
    private const string AuthPrefix = Prefix + "auth/";
    private const string LocalPrefix = Prefix + "local/";

    private readonly HttpClient _http;
    private readonly ApiTokenStore _tokens;
    private readonly DesktopMigration _migration;
    private readonly RequiredUpdateNotifier _updates;
    private readonly ILogger<MelneNixApiClient> _logger;
    private ApiTokens? _current;

    public MelneNixApiClient(ApiOptions options, ApiTokenStore tokens, DesktopMigration migration,
        DesktopVersionHeaders headers, RequiredUpdateNotifier updates, ILogger<MelneNixApiClient> logger)
    {
        headers.InnerHandler ??= new SocketsHttpHandler();
        _http = new HttpClient(headers)
        {
            BaseAddress = options.GetBaseUri(),
            Timeout = TimeSpan.FromSeconds(Math.Max(1, options.TimeoutSeconds))
        };
        _tokens = tokens;
        _migration = migration;
        _updates = updates;
        _logger = logger;
    }

    public async Task<ApiLoginResponse> LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        var login = await ReadAsync<ApiLoginResponse>(
            await SendAsync(HttpMethod.Post, AuthPrefix + "login", new { email, password }, false, cancellationToken), cancellationToken);
        Remember(login);
        return login;
    }

    /// <summary>
    /// Local tokens are dropped even when the server cannot be told, so the next start asks for a
    /// fresh sign-in.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        try
        {
            (await SendAsync(HttpMethod.Post, AuthPrefix + "logout", new { Tokens()?.RefreshToken }, false, cancellationToken)).Dispose();
        }
        finally
        {
            _current = null;
            _tokens.Clear();
        }
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Get, path, null, false, cancellationToken), cancellationToken);

    /// <summary>A 404 gives null instead of an error.</summary>
    public async Task<T?> GetNullableAsync<T>(string path, CancellationToken cancellationToken)
    {
        var response = await SendAsync(HttpMethod.Get, path, null, true, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            return default;
        }
        return await ReadAsync<T?>(response, cancellationToken);
    }

    public async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken cancellationToken)
        => await ReadAsync<TResponse>(await SendAsync(HttpMethod.Post, path, body, false, cancellationToken), cancellationToken);

    public async Task<TResponse> PutAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken cancellationToken)
        => await ReadAsync<TResponse>(await SendAsync(HttpMethod.Put, path, body, false, cancellationToken), cancellationToken);

    public async Task PostNoContentAsync<TRequest>(string path, TRequest body, CancellationToken cancellationToken)
        => (await SendAsync(HttpMethod.Post, path, body, false, cancellationToken)).Dispose();

    public async Task PatchNoContentAsync<TRequest>(string path, TRequest body, CancellationToken cancellationToken)
        => (await SendAsync(HttpMethod.Patch, path, body, false, cancellationToken)).Dispose();

    public async Task DeleteNoContentAsync(string path, CancellationToken cancellationToken)
        => (await SendAsync(HttpMethod.Delete, path, null, false, cancellationToken)).Dispose();

    private ApiTokens? Tokens() => _current ??= _tokens.Load();

    /// <summary>
    /// The tokens are kept in memory for this run and saved for the next one. A store that cannot
    /// be written (no DPAPI, a locked folder) only costs the next start a new sign-in.
    /// </summary>
    private void Remember(ApiLoginResponse login)
    {
        _current = new ApiTokens { AccessToken = login.AccessToken, RefreshToken = login.RefreshToken };
        try { _tokens.Save(_current); }
        catch (Exception exception) when (exception is PlatformNotSupportedException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Sign-in tokens could not be saved; they last for this run only.");
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool allowNotFound, CancellationToken cancellationToken)
    {
        // local/ready and local/initialize are the calls EnsureAsync itself makes.
        if (path.StartsWith(LocalPrefix, StringComparison.Ordinal)
            && !path.StartsWith(LocalPrefix + "ready", StringComparison.Ordinal)
            && !path.StartsWith(LocalPrefix + "initialize", StringComparison.Ordinal))
        {
            await _migration.EnsureAsync(this, cancellationToken).ConfigureAwait(false);
        }

        var isAuth = path.StartsWith(AuthPrefix, StringComparison.Ordinal);
        var sentToken = isAuth && !path.EndsWith("logout", StringComparison.Ordinal) ? null : Tokens()?.AccessToken;
        var response = await SendOnceAsync(method, path, body, sentToken, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized && !isAuth)
        {
            response.Dispose();
            if (!await RefreshAsync(sentToken, cancellationToken).ConfigureAwait(false))
            {
                const string expired = "Your session has expired. Please sign in again.";
                _current = null;
                _tokens.Clear();
                _tokens.RaiseSessionInvalidated(expired);
                throw new InterviewPracticeException(expired);
            }
            response = await SendOnceAsync(method, path, body, Tokens()?.AccessToken, cancellationToken).ConfigureAwait(false);
        }

        if (response.IsSuccessStatusCode || (allowNotFound && response.StatusCode == HttpStatusCode.NotFound)) return response;

        using (response)
        {
            var message = await ReadMessageAsync(response, cancellationToken).ConfigureAwait(false);
            _logger.LogWarning("API call {Method} {Path} failed with {Status}.", method, path, (int)response.StatusCode);
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                _updates.NotifyUpdateRequired();
                throw new InterviewPracticeException(message ?? "This version of the app must be updated before you can continue.");
            }
            throw new InterviewPracticeException(message ?? response.StatusCode switch
            {
                HttpStatusCode.NotFound => "The requested item was not found.",
                HttpStatusCode.Unauthorized => "Your email or password is incorrect.",
                _ => "The service could not complete the request. Please try again."
            });
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, object? body, string? accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrWhiteSpace(accessToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options);
        try
        {
            return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new InterviewPracticeException("The service could not be reached. Check your internet connection and try again.", exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InterviewPracticeException("The service took too long to answer. Please try again.", exception);
        }
    }

    /// <summary>
    /// One refresh at a time: a request that waited while another refreshed just retries with the
    /// new token.
    /// </summary>
    private async Task<bool> RefreshAsync(string? staleAccessToken, CancellationToken cancellationToken)
    {
        await _tokens.RefreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = Tokens();
            if (current is null || string.IsNullOrWhiteSpace(current.RefreshToken)) return false;
            if (current.AccessToken != staleAccessToken) return true;
            using var response = await SendOnceAsync(HttpMethod.Post, AuthPrefix + "refresh",
                new { current.RefreshToken }, null, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;
            Remember(await response.Content.ReadFromJsonAsync<ApiLoginResponse>(JsonDefaults.Options, cancellationToken).ConfigureAwait(false)
                ?? throw new InterviewPracticeException("The service sent an empty answer."));
            return true;
        }
        finally
        {
            _tokens.RefreshGate.Release();
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        using (response)
        {
            try
            {
                return (await response.Content.ReadFromJsonAsync<T>(JsonDefaults.Options, cancellationToken).ConfigureAwait(false))!;
            }
            catch (JsonException exception)
            {
                throw new InterviewPracticeException("The service sent an answer the app could not read.", exception);
            }
        }
    }

    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString())
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public sealed class ApiLoginResponse
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public ApiLoginUser User { get; set; } = new();
}

public sealed class ApiLoginUser
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
}

/// <summary>Raised when the service answers 426: this version may no longer be used.</summary>
public sealed class RequiredUpdateNotifier
{
    public event Action? UpdateRequired;

    public void NotifyUpdateRequired() => UpdateRequired?.Invoke();
}
