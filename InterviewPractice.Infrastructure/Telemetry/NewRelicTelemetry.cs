using System.Net.Http.Json;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.Telemetry;

/// <summary>The "NewRelic" settings section; an empty ApiKey turns telemetry off.</summary>
public sealed class NewRelicOptions
{
    public bool Enabled { get; set; } = true;
    public string ApiKey { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Region { get; set; } = "US";
}

public sealed class NewRelicSettingsStore(NewRelicOptions options) : INewRelicSettingsStore
{
    public Task<NewRelicSettings> GetAsync(CancellationToken cancellationToken)
        => Task.FromResult(new NewRelicSettings(options.Enabled, options.ApiKey, options.AppName, options.Region));
}

/// <summary>
/// Sends each event to New Relic's log API as one log record. Nothing is sent without a key, and a
/// failed send is only logged: telemetry never stops the app.
/// </summary>
public sealed class NewRelicTelemetry(INewRelicSettingsStore settings, ILogger<NewRelicTelemetry> logger) : IAppTelemetry
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public void Track(AppTelemetryEvent telemetryEvent) => _ = Task.Run(() => TrackAsync(telemetryEvent));

    public async Task TrackAsync(AppTelemetryEvent telemetryEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            var current = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
            if (!current.Enabled || string.IsNullOrWhiteSpace(current.ApiKey)) return;

            var attributes = new Dictionary<string, object?>(telemetryEvent.Properties ?? new Dictionary<string, object?>())
            {
                ["app.name"] = current.AppName,
                ["event.category"] = telemetryEvent.Category,
                ["event.action"] = telemetryEvent.Action,
                ["event.outcome"] = telemetryEvent.Outcome,
                ["user.id"] = telemetryEvent.UserId?.ToString("D"),
                ["user.email"] = telemetryEvent.Email,
                ["error.class"] = telemetryEvent.ErrorClass,
                ["duration.ms"] = telemetryEvent.DurationMilliseconds
            };
            var url = string.Equals(current.Region, "EU", StringComparison.OrdinalIgnoreCase)
                ? "https://log-api.eu.newrelic.com/log/v1"
                : "https://log-api.newrelic.com/log/v1";
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new[] { new { message = telemetryEvent.Message, attributes } })
            };
            request.Headers.Add("Api-Key", current.ApiKey);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) logger.LogWarning("Telemetry was refused with {Status}.", (int)response.StatusCode);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Telemetry could not be sent.");
        }
    }
}
