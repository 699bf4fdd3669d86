namespace InterviewPractice.Core.Telemetry;

/// <summary>
/// One telemetry record. Category, Action and Outcome take the values in AppTelemetryNames;
/// the user fields are optional so events before sign-in can still be sent.
/// </summary>
public sealed record AppTelemetryEvent(
    string Category,
    string Action,
    string Outcome,
    string Message,
    Guid? UserId = null,
    string? Email = null,
    string? ErrorClass = null,
    long? DurationMilliseconds = null,
    IReadOnlyDictionary<string, object?>? Properties = null);
