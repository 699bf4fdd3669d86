namespace InterviewPractice.Core.Models;

/// <summary>
/// What the telemetry sender needs; a blank ApiKey means nothing is sent.
/// </summary>
public sealed record NewRelicSettings(bool Enabled, string ApiKey, string AppName, string Region);
