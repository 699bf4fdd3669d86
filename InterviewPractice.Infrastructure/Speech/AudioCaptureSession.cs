/*
 * Wraps a microphone transcriber and a meeting-audio (loopback) transcriber behind one capture
 * session. It lists capture devices plus a single loopback entry, starts whichever sources the
 * request asks for, and relays their recognized text as TranscriptAvailable events tagged "You" or
 * "Interviewer". StartAsync stores the request so ResumeAsync can replay it after Pause. Stop sets
 * _stopRequested and Pause sets IsPaused before the engines halt, and OnSourceStopped checks both,
 * so only a stop nobody asked for surfaces as DeviceLost.
 */
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// Keeps the user's microphone responsive during an interview and runs
/// interviewer transcription only when computer audio is actually available.
/// Either source can be used without affecting the other.
/// </summary>
public sealed class AudioCaptureSession : IAudioCaptureSession, IDisposable
{
    private readonly DeepgramMicrophoneTranscriber _microphone;
    private readonly IMeetingAudioTranscriber _loopback;
    private readonly ILogger<AudioCaptureSession> _logger;
    /// <summary>
    /// Guards the writes to _stopRequested and _request made by StartAsync and Stop.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last request passed to StartAsync; ResumeAsync replays it, and Stop does not clear it.
    /// </summary>
    private AudioStartRequest? _request;
    /// <summary>
    /// True from any Stop call, including the ones StartAsync makes on failure, until the next
    /// StartAsync; while true, engine stop events are ignored.
    /// </summary>
    private bool _stopRequested;

    public AudioCaptureSession(
        DeepgramMicrophoneTranscriber microphone,
        InterviewMeetingAudio loopback,
        ILogger<AudioCaptureSession> logger)
    {
        _microphone = microphone;
        _loopback = loopback;
        _logger = logger;

        // Handlers are attached once for the object's lifetime, so restarting after Pause or Stop
        // needs no resubscription; Dispose removes them.
        _microphone.ListeningStopped += OnMicrophoneStopped;
        _microphone.TextRecognized += OnMicrophoneText;
        _microphone.PartialTextRecognized += OnMicrophonePartial;
        _microphone.SpeechDetected += OnMicrophoneSpeech;

        _loopback.ListeningStopped += OnLoopbackStopped;
        _loopback.TextRecognized += OnLoopbackText;
        _loopback.PartialTextRecognized += OnLoopbackPartial;
        _loopback.SpeechDetected += OnLoopbackSpeech;
    }

    /// <summary>
    /// True after a successful start and false after Pause or Stop; when an engine stops on its
    /// own, it is recomputed from both engines.
    /// </summary>
    public bool IsListening { get; private set; }

    public bool IsPaused { get; private set; }

    public event EventHandler<TranscriptCaptured>? TranscriptAvailable;

    public event EventHandler<string>? DeviceLost;

    /// <summary>
    /// Builds microphone entries from active capture endpoints, then one loopback entry whose
    /// availability depends on active render endpoints. For example, one active speaker gives a
    /// loopback entry named after it, while two speakers give "Meeting audio" marked available, and
    /// none gives "Meeting audio" marked unavailable.
    /// </summary>
    public IReadOnlyList<AudioSourceOption> ListSources()
    {
        var sources = new List<AudioSourceOption>();

        try
        {
            using var enumerator = new MMDeviceEnumerator();

            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // Each enumerated device is disposed after it is read, whether or not reading it
                // throws.
                using var item = device;
                try
                {
                    var id = item.ID;
                    // A device with a blank ID is skipped, and a failure reading one device drops
                    // only that device, not the whole list.
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    sources.Add(new AudioSourceOption
                    {
                        Id = id,
                        Name = string.IsNullOrWhiteSpace(item.FriendlyName) ? "Microphone" : item.FriendlyName,
                        Kind = AudioSourceKind.Microphone,
                        IsAvailable = true
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "A microphone could not be listed.");
                }
            }

            var playbackDevices = new List<string>();
            // Render enumeration has its own try, so a failure here still adds the loopback entry,
            // judged on whatever names were collected before the failure.
            try
            {
                foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    using var item = device;
                    // A device whose name can't be read still counts toward loopback availability,
                    // under a generic name.
                    try { playbackDevices.Add(string.IsNullOrWhiteSpace(item.FriendlyName) ? "Playback" : item.FriendlyName); }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "A playback device could not be named.");
                        playbackDevices.Add("Playback");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Playback devices could not be listed.");
            }

            sources.Add(new AudioSourceOption
            {
                Id = "loopback",
                Name = playbackDevices.Count == 1 ? playbackDevices[0] : "Meeting audio",
                Kind = AudioSourceKind.Loopback,
                IsAvailable = playbackDevices.Count > 0
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audio devices could not be listed.");
            // Always leave a system audio entry, even when enumeration fails.
            if (sources.All(source => source.Kind != AudioSourceKind.Loopback))
            {
                sources.Add(new AudioSourceOption
                {
                    Id = "loopback",
                    Name = "System audio",
                    Kind = AudioSourceKind.Loopback,
                    IsAvailable = false
                });
            }
        }

        // Inserted at index 0 so the microphone slot comes first, ahead of the loopback entry.
        if (sources.All(source => source.Kind != AudioSourceKind.Microphone))
        {
            // An unavailable placeholder makes the missing microphone visible
            // when the setting is opened.
            sources.Insert(0, new AudioSourceOption
            {
                Id = "microphone",
                Name = "Microphone",
                Kind = AudioSourceKind.Microphone,
                IsAvailable = false
            });
        }

        return sources;
    }

    public async Task StartAsync(AudioStartRequest request, CancellationToken cancellationToken)
    {
        // A request must enable at least one source.
        if (request is null || (!request.UseMicrophone && !request.UseLoopback))
        {
            throw new InterviewPracticeException("Choose a microphone or system audio before connecting.");
        }

        // Becomes true if either source starts; a source that fails only adds its message to
        // errors.
        var started = false;
        var errors = new List<string>();

        // Clearing _stopRequested before the engines start lets stop events from this run reach
        // OnSourceStopped again.
        lock (_gate)
        {
            _stopRequested = false;
            _request = request;
        }

        if (request.UseMicrophone)
        {
            try
            {
                // The exception filter lets cancellation during microphone start propagate to the
                // caller; other failures are logged and kept so loopback can still be tried.
                await _microphone.StartAsync(request.MicrophoneId, cancellationToken).ConfigureAwait(false);
                started = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Microphone transcription did not start.");
                errors.Add(ex is InterviewPracticeException practice ? practice.Message : "The microphone could not be started.");
            }
        }

        if (request.UseLoopback)
        {
            try
            {
                // Meeting audio takes no device ID, only an optional progress reporter: the
                // loopback transcriber chooses the playback devices itself.
                await _loopback.StartAsync(null, cancellationToken).ConfigureAwait(false);
                started = true;
            }
            catch (OperationCanceledException)
            {
                // Stop halts the microphone, which may already be running, before the cancellation
                // is rethrown.
                Stop();
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "System audio capture did not start.");
                errors.Add(ex is InterviewPracticeException practice ? practice.Message : "System audio could not be started.");
            }
        }

        if (!started)
        {
            // Stop also sets _stopRequested, so late stop events from half-started engines are not
            // reported as device loss. The first collected error is shown, so a microphone failure
            // message takes precedence over a loopback one.
            Stop();
            throw new InterviewPracticeException(errors.FirstOrDefault() ?? "No audio device could be started.");
        }

        // With partial success the session counts as listening even though one source failed; that
        // failure was only logged.
        IsPaused = false;
        IsListening = true;
        _logger.LogInformation("Audio capture started. Microphone {Microphone} and loopback {Loopback}.", request.UseMicrophone, request.UseLoopback);
    }

    public void Pause()
    {
        // Pausing with nothing running or paused is a no-op; pausing while already paused stops the
        // engines again. The flags are set before the engines stop, so their ListeningStopped
        // events see the pause and are not reported as device loss.
        if (!IsListening && !IsPaused) return;
        IsListening = false;
        IsPaused = true;
        StopEngines();
        _logger.LogInformation("Audio capture paused.");
    }

    public Task ResumeAsync(CancellationToken cancellationToken)
    {
        // Only a paused session with a stored request resumes; it reruns StartAsync with the same
        // device choices, so resuming can fail in the same ways a first start can.
        if (!IsPaused || _request is null) return Task.CompletedTask;
        return StartAsync(_request, cancellationToken);
    }

    public void Stop()
    {
        // Set before the engines stop so their ListeningStopped events are ignored.
        lock (_gate) _stopRequested = true;
        StopEngines();
        IsListening = false;
        IsPaused = false;
        _logger.LogInformation("Audio capture stopped.");
    }

    public void Dispose()
    {
        // Handlers are removed before Stop, so events raised while the engines shut down never
        // reach this object.
        _microphone.ListeningStopped -= OnMicrophoneStopped;
        _microphone.TextRecognized -= OnMicrophoneText;
        _microphone.PartialTextRecognized -= OnMicrophonePartial;
        _microphone.SpeechDetected -= OnMicrophoneSpeech;
        _loopback.ListeningStopped -= OnLoopbackStopped;
        _loopback.TextRecognized -= OnLoopbackText;
        _loopback.PartialTextRecognized -= OnLoopbackPartial;
        _loopback.SpeechDetected -= OnLoopbackSpeech;
        Stop();
    }

    /// <summary>
    /// Each engine's stop is wrapped separately, so a failure stopping the microphone does not
    /// prevent the loopback stop.
    /// </summary>
    private void StopEngines()
    {
        try { _microphone.Stop(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Microphone transcription stop failed."); }
        try { _loopback.Stop(); }
        catch (Exception ex) { _logger.LogWarning(ex, "System audio stop failed."); }
    }

    private void OnMicrophoneText(object? sender, string text) => Publish("You", text, isFinal: true);

    private void OnMicrophonePartial(object? sender, string text) => Publish("You", text, isFinal: false);

    private void OnMicrophoneSpeech(object? sender, bool active)
    {
        // Speech onset publishes an ellipsis placeholder as a partial transcript; the end of
        // speech (false) publishes nothing.
        if (active) Publish("You", "…", isFinal: false);
    }

    private void OnLoopbackText(object? sender, string text) => Publish("Interviewer", text, isFinal: true);

    private void OnLoopbackPartial(object? sender, string text) => Publish("Interviewer", text, isFinal: false);

    private void OnLoopbackSpeech(object? sender, bool active)
    {
        if (active) Publish("Interviewer", "…", isFinal: false);
    }

    private void OnMicrophoneStopped(object? sender, string message) => OnSourceStopped(message);

    private void OnLoopbackStopped(object? sender, string message) => OnSourceStopped(message);

    private void OnSourceStopped(string? message)
    {
        // Stops during a requested Stop or Pause are expected and raise no event.
        if (_stopRequested || IsPaused) return;
        // If the other engine still runs, the session keeps listening; for example, losing the
        // microphone while loopback runs leaves IsListening true, and DeviceLost still fires.
        IsListening = _microphone.IsListening || _loopback.IsListening;
        var detail = string.IsNullOrWhiteSpace(message) ? "An audio device stopped." : message!;
        _logger.LogWarning("Audio device lost. Listening {Listening}.", IsListening);
        DeviceLost?.Invoke(this, detail);
    }

    private void Publish(string speaker, string text, bool isFinal)
    {
        // Blank text is dropped; any other text is trimmed before it is published.
        if (string.IsNullOrWhiteSpace(text)) return;

        // Subscriber exceptions are caught and logged, so they do not escape into the engine event
        // handler that called Publish.
        try
        {
            TranscriptAvailable?.Invoke(this, new TranscriptCaptured
            {
                Speaker = speaker,
                Text = text.Trim(),
                IsFinal = isFinal
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transcript listener failed.");
        }
    }
}
