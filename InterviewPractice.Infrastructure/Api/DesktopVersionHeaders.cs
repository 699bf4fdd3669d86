/*
 * Adds the app version and a per-installation id as headers on each request sent through this
 * handler. The id is read from, or created in, a file under the app data root.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using InterviewPractice.Infrastructure.Configuration;

namespace InterviewPractice.Infrastructure.Api;

public sealed class DesktopVersionHeaders : DelegatingHandler
{
    private readonly string installation;
    public static string CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(4) ?? "1.0.0.0";

    public DesktopVersionHeaders(AppPaths paths)
    {
        var path = Path.Combine(paths.Root, "installation-id.txt");
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using var reader = new StreamReader(stream, leaveOpen: true);
        // Content that is not a GUID, including an empty new file, is replaced by a fresh id. The
        // file is truncated first so no old text remains.
        if (!Guid.TryParse(reader.ReadToEnd(), out var identifier))
        {
            identifier = Guid.NewGuid();
            stream.Position = 0;
            stream.SetLength(0);
            // Disposing the writer at the end of this block flushes the id before the stream
            // closes.
            using var writer = new StreamWriter(stream, leaveOpen: true);
            writer.Write(identifier.ToString("D"));
        }
        installation = identifier.ToString("D");
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // Removing before adding keeps exactly one value of each header if the same request passes
        // through again.
        request.Headers.Remove("X-Wpf-Version");
        request.Headers.Remove("X-Wpf-Installation-Id");
        request.Headers.Add("X-Wpf-Version", CurrentVersion);
        request.Headers.Add("X-Wpf-Installation-Id", installation);
        return base.SendAsync(request, ct);
    }
}
