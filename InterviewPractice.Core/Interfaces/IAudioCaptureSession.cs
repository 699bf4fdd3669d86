using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

/// <summary>
/// Captures microphone and loopback audio and raises transcript text as it is recognised.
/// </summary>
public interface IAudioCaptureSession
{
    bool IsListening { get; }
    bool IsPaused { get; }
    IReadOnlyList<AudioSourceOption> ListSources();
    /// <summary>
    /// The request says which of microphone and loopback to open.
    /// </summary>
    Task StartAsync(AudioStartRequest request, CancellationToken cancellationToken);
    void Pause();
    Task ResumeAsync(CancellationToken cancellationToken);
    void Stop();
    /// <summary>
    /// Raised for partial and final text; check IsFinal before storing.
    /// </summary>
    event EventHandler<TranscriptCaptured> TranscriptAvailable;

    /// <summary>
    /// Raised when a capture source fails while the rest keep going. The argument
    /// explains which source stopped and why.
    /// </summary>
    event EventHandler<string> DeviceLost;
}
