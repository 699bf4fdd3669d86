/*
 * Track takes an event synchronously and TrackAsync takes one awaitably; a separate store loads
 * New Relic settings asynchronously with cancellation.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Telemetry;

public interface IAppTelemetry
{
    void Track(AppTelemetryEvent telemetryEvent);
    Task TrackAsync(AppTelemetryEvent telemetryEvent, CancellationToken cancellationToken = default);
}

public interface INewRelicSettingsStore
{
    Task<NewRelicSettings> GetAsync(CancellationToken cancellationToken);
}
