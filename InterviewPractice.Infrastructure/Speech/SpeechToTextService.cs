using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// Dictation for the practice pages, on a microphone transcriber of its own so it never disturbs
/// the live interview capture.
/// </summary>
public sealed class SpeechToTextService : ISpeechToTextService
{
    private readonly DeepgramMicrophoneTranscriber _microphone;
    private Action<string>? _onFinalText;
    private Action<string>? _onPartialText;

    public SpeechToTextService(IProviderCredentialSource secrets, DeepgramOptions options, ILogger<DeepgramMicrophoneTranscriber> logger)
    {
        _microphone = new DeepgramMicrophoneTranscriber(secrets, options, logger);
        _microphone.TextRecognized += (_, text) => _onFinalText?.Invoke(text);
        _microphone.PartialTextRecognized += (_, text) => _onPartialText?.Invoke(text);
        _microphone.ListeningStopped += (_, message) => ListeningStopped?.Invoke(this, message);
    }

    public bool IsListening => _microphone.IsListening;

    public event EventHandler<string>? ListeningStopped;

    /// <summary>
    /// Returns at once; connecting goes on in the background, and a failure to start arrives as
    /// ListeningStopped with the reason.
    /// </summary>
    public void Start(Action<string> onFinalText, Action<string>? onPartialText)
    {
        _onFinalText = onFinalText;
        _onPartialText = onPartialText;
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            await _microphone.StartAsync(null, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ListeningStopped?.Invoke(this, exception is InterviewPracticeException known ? known.Message : "The microphone could not be started.");
        }
    }

    public void Stop() => _microphone.Stop();

    public void Dispose() => _microphone.Dispose();
}
