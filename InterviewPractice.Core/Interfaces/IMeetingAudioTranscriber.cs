/*
 * Transcribes meeting audio once started, reporting progress text and exposing events for final
 * text, partial text, speech detection and stopping; it is disposable.
 */
namespace InterviewPractice.Core.Interfaces;

public interface IMeetingAudioTranscriber : IDisposable
{
    bool IsListening { get; }
    event EventHandler<string>? TextRecognized;
    event EventHandler<string>? PartialTextRecognized;
    event EventHandler<bool>? SpeechDetected;
    event EventHandler<string>? ListeningStopped;
    Task StartAsync(IProgress<string> progress, CancellationToken cancellationToken = default);
    void Stop();
}
