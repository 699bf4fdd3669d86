using System.Security.Cryptography;
using System.Text;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.AI;

/// <summary>
/// Stores the user's Groq API key in Windows Credential Manager.
///
/// The key is a credential, never application data. When a key is read and only
/// the old DPAPI-encrypted file holds it, the key is moved into Credential Manager
/// and the file is removed, so the secret leaves the disk entirely.
/// </summary>
public sealed class GroqSecretStore
{
    /// <summary>Provider key under which the Groq API key is stored.</summary>
    public const string Provider = "groq";

    /// <summary>
    /// Saved keys are looked up by this target, so changing it leaves previously saved keys
    /// unreachable.
    /// </summary>
    private const string CredentialTarget = "InterviewPractice/AI/groq";

    private readonly AppPaths _paths;
    private readonly WindowsCredentialStore _credentials;
    private readonly ILogger<GroqSecretStore> _logger;

    public GroqSecretStore(
        AppPaths paths,
        WindowsCredentialStore credentials,
        ILogger<GroqSecretStore> logger)
    {
        _paths = paths;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>
    /// Exists goes through Read, so checking for a key can migrate the legacy file and delete it.
    /// </summary>
    public bool Exists() => Read() is not null;

    /// <summary>
    /// The Groq key is a credential, never application data, so this app does
    /// not write it into its data folder and there is nothing to publish.
    /// </summary>
    public void PublishLocal()
    {
    }

    public void Save(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
            throw new InterviewPracticeException("Enter a Groq API key before saving it.");
        // After Save, the key lives only in Credential Manager. The legacy file is removed so a
        // later failed credential read cannot fall back to an older key.
        var trimmed = secret.Trim();
        _credentials.Save(CredentialTarget, trimmed);
        DeleteLegacyFile();
    }

    public string? Read()
    {
        try
        {
            // A failing credential read falls through to the legacy file instead of surfacing. A
            // blank stored value counts as absent.
            var stored = _credentials.Read(CredentialTarget);
            if (!string.IsNullOrWhiteSpace(stored))
                return stored;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Credential Manager read failed; trying legacy DPAPI storage.");
        }

        var legacy = ReadLocal();
        if (!string.IsNullOrWhiteSpace(legacy))
        {
            // Migrate the key into Credential Manager and discard the file so
            // the secret no longer needs DPAPI-protected disk storage at all.
            try
            {
                // The file is deleted only after the credential save succeeds. If the save fails,
                // the file stays and the next Read tries the migration again.
                _credentials.Save(CredentialTarget, legacy);
                DeleteLegacyFile();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Legacy Groq key migration failed.");
            }

            // The legacy key is returned even when the migration failed, so the caller still gets
            // a working key.
            return legacy;
        }

        return null;
    }

    private string? ReadLocal()
    {
        if (!File.Exists(_paths.GroqSecretPath)) return null;
        try
        {
            // The legacy file was protected with current user scope and no optional entropy.
            var protectedBytes = File.ReadAllBytes(_paths.GroqSecretPath);
            // With CurrentUser scope, decryption only works for the Windows user who protected the
            // file. Any other account fails and gets null via the catch.
            var bytes = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
            var value = Encoding.UTF8.GetString(bytes).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The saved Groq API key could not be decrypted.");
            return null;
        }
    }

    /// <summary>
    /// A failed credential delete is only logged, so the legacy file is still removed.
    /// </summary>
    public void Clear()
    {
        try
        {
            _credentials.Delete(CredentialTarget);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Credential Manager delete failed.");
        }

        DeleteLegacyFile();
    }

    private void DeleteLegacyFile()
    {
        // Delete errors are not caught here. In Read the migration catch logs them; in Save and
        // Clear they reach the caller.
        if (File.Exists(_paths.GroqSecretPath)) File.Delete(_paths.GroqSecretPath);
    }
}
