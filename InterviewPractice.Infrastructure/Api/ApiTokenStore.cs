/*
 * Persists the access and refresh tokens in one file encrypted with DPAPI for the current Windows
 * user, and reads the signed-in user id from the access token's claims. Load treats any unreadable
 * file as signed out and deletes it. CurrentUserId builds on Load, so every call rereads and
 * decrypts the file. The class also carries a one-at-a-time gate and a session-invalidated event.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using InterviewPractice.Infrastructure.Configuration;

namespace InterviewPractice.Infrastructure.Api;

public sealed class ApiTokenStore(AppPaths paths, ILogger<ApiTokenStore> logger)
{
    public event Action<string>? SessionInvalidated;
    /// <summary>
    /// Admits one holder at a time; nothing in this class waits on it.
    /// </summary>
    internal SemaphoreSlim RefreshGate { get; } = new(1, 1);
    public ApiTokens? Load()
    {
        if (!File.Exists(paths.ApiTokenPath)) return null;
        try
        {
            var protectedBytes = File.ReadAllBytes(paths.ApiTokenPath);
            var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<ApiTokens>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "API tokens could not be read. The user must sign in again.");
            Clear();
            return null;
        }
    }

    public string? CurrentUserId()
    {
        var token = Load()?.AccessToken;
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2) return null;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores base64url padding: a 10-character payload gets (4 - 2) % 4 = 2 '='
            // characters, and an 8-character one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Returns the sub claim if it is present; any malformed token yields null rather than
            // an exception.
            return document.RootElement.TryGetProperty("sub", out var subject)
                ? subject.GetString() : null;
        }
        catch { return null; }
    }

    public void Save(ApiTokens tokens)
    {
        var json = JsonSerializer.Serialize(tokens);
        var plain = Encoding.UTF8.GetBytes(json);
        var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(paths.ApiTokenPath, protectedBytes);
    }
    public void Clear()
    {
        try { if (File.Exists(paths.ApiTokenPath)) File.Delete(paths.ApiTokenPath); }
        catch (Exception ex) { logger.LogWarning(ex, "API tokens could not be removed."); }
    }
    internal void RaiseSessionInvalidated(string message) => SessionInvalidated?.Invoke(message);
}

public sealed class ApiTokens
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
}
