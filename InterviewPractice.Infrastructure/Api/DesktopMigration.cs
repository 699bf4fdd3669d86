/*
 * Prepares per-machine local storage and makes sure each signed-in user's practice data exists on
 * the server. InitializeAsync works under a cross-process file lock and creates or loads a
 * DPAPI-protected random key, which Key then exposes. EnsureAsync is serialized by an in-process
 * gate. If the server reports a user as not ready, it uploads a zip snapshot of the local
 * database. A marker file lists the users already migrated from this machine, and an in-memory set
 * skips the server check on later calls.
 */
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
namespace InterviewPractice.Infrastructure.Api;
public sealed class DesktopMigration(AppPaths paths, ApiTokenStore tokens, ILogger<DesktopMigration>? logger = null) : IDatabaseInitializer
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _readyUsers = new(StringComparer.OrdinalIgnoreCase);
    private string? _key;
    /// <summary>
    /// Throws until InitializeAsync has loaded the key.
    /// </summary>
    public string Key => _key ?? throw new InvalidOperationException("Desktop storage has not been initialized.");
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var keyPath = Path.Combine(paths.Root, "desktop-key.bin");
        var lockStream = await AcquireInitializationLockAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(keyPath))
            {
                // 32 random bytes become a 64-character hex string, which is the form the check
                // below requires.
                var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var protectedKey = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(key), null,
                    DataProtectionScope.CurrentUser);
                AtomicFile.WriteBytes(keyPath, protectedKey);
            }
            try
            {
                var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(keyPath), null, DataProtectionScope.CurrentUser));
                // A decrypted value that is not exactly 64 hex characters is treated like a
                // decryption failure.
                if (key.Length != 64 || !key.All(Uri.IsHexDigit))
                    throw new CryptographicException();
                _key = key;
            }
            catch (Exception ex) when (ex is CryptographicException
                || ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new InterviewPracticeException(
                    "MelneNix could not access your saved data. Please contact support.", ex);
            }
        }
        finally { lockStream.Dispose(); }
    }
    private async Task<FileStream> AcquireInitializationLockAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(paths.Root, "desktop-migration.lock");
        // Tries up to 51 times. Attempts 0 through 49 wait 100 ms after an IOException, about 5
        // seconds in all. A failure on attempt 50, or any access denial, becomes a user-facing
        // error.
        for (var attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes this open fail while another process holds the file, so the
                // file acts as the lock until the returned stream is disposed.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 50)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new InterviewPracticeException(
                    "Desktop storage is unavailable. Close other copies of MelneNix and check access to your local application data folder.", exception);
            }
        }
    }
    public async Task EnsureAsync(MelneNixApiClient api, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var userId = tokens.CurrentUserId();
            if (string.IsNullOrWhiteSpace(userId))
                throw new InterviewPracticeException("Please sign in before loading practice data.");
            // This user was already confirmed in this process, so the server is not asked again.
            if (_readyUsers.Contains(userId)) return;
            if (!await api.GetAsync<bool>("api/v1/wpf/local/ready", ct).ConfigureAwait(false))
            {
                // A user already recorded in the marker file gets an empty archive, so the local
                // database is only uploaded the first time.
                var snapshot = LoadMigratedUsers().Contains(userId, StringComparer.OrdinalIgnoreCase)
                    ? EmptySnapshot() : CaptureSnapshot();
                await api.PostNoContentAsync("api/v1/wpf/local/initialize", snapshot, ct).ConfigureAwait(false);
            }
            // Recording the user is best-effort: if the marker cannot be written, the server data
            // is still ready and the user is still cached for this process.
            try
            {
                var users = LoadMigratedUsers();
                if (!users.Contains(userId, StringComparer.OrdinalIgnoreCase))
                    SaveMigratedUsers(users.Append(userId));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger?.LogWarning(ex, "Server data is ready but the local migration marker could not be saved.");
            }
            _readyUsers.Add(userId);
        }
        finally { _gate.Release(); }
    }
    private string MarkerPath => Path.Combine(paths.Root, "desktop-migrations.txt");
    /// <summary>
    /// Only lines that parse as GUIDs count, with duplicates removed; a missing file means no
    /// users.
    /// </summary>
    private string[] LoadMigratedUsers() => File.Exists(MarkerPath)
        ? File.ReadAllLines(MarkerPath).Where(line => Guid.TryParse(line, out _)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        : [];
    private void SaveMigratedUsers(IEnumerable<string> users) =>
        AtomicFile.WriteText(MarkerPath, string.Join(Environment.NewLine, users.Distinct(StringComparer.OrdinalIgnoreCase)));

    private static byte[] EmptySnapshot()
    {
        using var empty = new MemoryStream();
        // The archive must be disposed before ToArray so that its closing records are written;
        // leaveOpen keeps the memory stream usable after that.
        using (new ZipArchive(empty, ZipArchiveMode.Create, true)) { }
        return empty.ToArray();
    }

    private byte[] CaptureSnapshot()
    {
        var streams = new List<(string Name, FileStream Stream)>();
        try
        {
            foreach (var name in new[] { "practice.db", "practice.db-wal" })
            {
                var path = Path.Combine(paths.Root, name);
                // Opening with FileShare.None fails with IOException while another process has the
                // file open, and the catch below reports that case.
                if (File.Exists(path)) streams.Add((name, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)));
            }
            // The combined size of both files is capped at 256 MiB, which is 268,435,456 bytes.
            if (streams.Sum(file => file.Stream.Length) > 256L * 1024L * 1024L)
                throw new InterviewPracticeException("Your saved database exceeds the automatic migration limit. Contact your administrator to transfer it.");
            using var output = new MemoryStream();
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                foreach (var file in streams)
                {
                    using var entry = archive.CreateEntry(file.Name, CompressionLevel.Fastest).Open();
                    file.Stream.CopyTo(entry);
                }
            return output.ToArray();
        }
        catch (IOException exception)
        {
            throw new InterviewPracticeException(
                "Close older copies of MelneNix so your saved practice data can be transferred safely.", exception);
        }
        finally
        {
            // Disposing in finally releases the file handles whether the snapshot succeeded or
            // failed.
            foreach (var file in streams) file.Stream.Dispose();
        }
    }
}
