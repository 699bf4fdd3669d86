/*
 * Listens with a callback for final text and an optional one for partial text; it is disposable.
 */
namespace InterviewPractice.Core.Interfaces;

public interface ISpeechToTextService : IDisposable
{
    bool IsListening { get; }
    event EventHandler<string>? ListeningStopped;
    void Start(Action<string> onFinalText, Action<string>? onPartialText);
    void Stop();
}
