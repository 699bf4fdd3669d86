using System.Net.Http.Json;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using InterviewPractice.Infrastructure.Api;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.Configuration;

/// <summary>
/// Asks the update service which versions are current and compares them with this build. Every
/// failure is reported as CheckFailed, never thrown.
/// </summary>
public sealed class UpdateService(UpdateOptions options, ILogger<UpdateService> logger) : IUpdateService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        var current = DesktopVersionHeaders.CurrentVersion;
        if (!options.IsConfigured)
            return new UpdateCheckResult { Version = current, Status = UpdateStatus.NotConfigured, Message = "Update checks are not configured." };

        try
        {
            var uri = new Uri(new Uri(options.ApiBaseUrl.Trim().TrimEnd('/') + "/"),
                $"api/v1/wpf/updates/{Uri.EscapeDataString(options.ProductKey)}?version={Uri.EscapeDataString(current)}");
            var answer = await _http.GetFromJsonAsync<UpdateAnswer>(uri, JsonDefaults.Options, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The update service sent an empty answer.");
            var installed = Version.Parse(current);
            var required = Version.TryParse(answer.MinimumRequiredVersion, out var minimum) && installed < minimum;
            var newer = Version.TryParse(answer.LatestVersion, out var latest) && installed < latest;
            return new UpdateCheckResult
            {
                Version = current,
                LatestVersion = answer.LatestVersion,
                MinimumRequiredVersion = answer.MinimumRequiredVersion,
                DownloadUrl = answer.DownloadUrl,
                IsRequired = required,
                Status = required || newer ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate,
                Message = !string.IsNullOrWhiteSpace(answer.Message) ? answer.Message
                    : required ? "This version is no longer supported. Install the latest version to continue."
                    : newer ? $"Version {answer.LatestVersion} is available." : ""
            };
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Update check failed.");
            return new UpdateCheckResult { Version = current, Status = UpdateStatus.CheckFailed, Message = "The update service could not be reached." };
        }
    }

    private sealed class UpdateAnswer
    {
        public string? LatestVersion { get; set; }
        public string? MinimumRequiredVersion { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Message { get; set; }
    }
}
