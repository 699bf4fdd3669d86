/*
 * Turns audio played on the default Windows output device into transcribed text without opening a
 * microphone. Each loopback chunk is reduced to mono and judged loud or quiet by its RMS; a loud
 * chunk opens an utterance, which 0.45 s of quiet or 12 s of length closes and queues as final,
 * while a growing utterance is also queued as partials. A background loop reads the
 * LiveUtteranceQueue, resamples each item to 16 kHz, transcribes it with WhisperModelHost and
 * raises TextRecognized or PartialTextRecognized. The speech buffer and pre-roll are shared
 * between the capture thread and Stop under _audioGate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using InterviewPractice.Core.Exceptions;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Services;
using InterviewPractice.Infrastructure.Configuration;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// Transcribes audio played through the default Windows speakers or headset
/// without capturing the user's microphone.
/// </summary>
public sealed class MeetingPlaybackTranscriber : IMeetingAudioTranscriber
{
    /// <summary>
    /// Chunk RMS at or above this value counts as speech; the same level opens and continues an
    /// utterance, with no separate release level.
    /// </summary>
    private const float SpeechThreshold = 0.012f;
    private readonly AppPaths _paths;
    private readonly ILogger<MeetingPlaybackTranscriber> _logger;
    private WasapiLoopbackCapture? _capture;
    private LiveUtteranceQueue? _utterances;
    private CancellationTokenSource? _session;
    private Task? _processLoop;
    private readonly object _audioGate = new();
    private readonly List<float> _speech = [];
    private readonly Queue<float> _preRoll = new();
    private int _silenceSamples;
    /// <summary>
    /// Length of _speech when the last partial was queued; a new partial needs 1.15 s more than
    /// this.
    /// </summary>
    private int _partialBaseline;
    /// <summary>
    /// Samples kept before onset: 0.30 s of the capture rate, 14,400 at 48 kHz, so sound just
    /// before the first loud chunk is kept.
    /// </summary>
    private int _preRollLimit;
    /// <summary>
    /// Replaced by the capture's rate at each start; every time threshold is computed from it.
    /// </summary>
    private int _sampleRate = 48_000;
    private bool _inSpeech;
    private bool _stopRequested;

    public MeetingPlaybackTranscriber(AppPaths paths, ILogger<MeetingPlaybackTranscriber> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public event EventHandler<string>? TextRecognized;
    public event EventHandler<string>? PartialTextRecognized;
    public event EventHandler<bool>? SpeechDetected;
    public event EventHandler<string>? ListeningStopped;
    public bool IsListening { get; private set; }

    public async Task StartAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (IsListening)
        {
            return;
        }

        // The previous loop ends after Stop completed its queue and the rest was transcribed, so
        // waiting here keeps two loops from running at once.
        if (_processLoop is not null)
        {
            await _processLoop.ConfigureAwait(false);
        }

        // The previous session's capture and token source are released, the capture's handlers
        // first, so a late stop event from the old device cannot reach this session.
        if (_capture is not null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            _capture.Dispose();
            _capture = null;
        }
        // Cleared with the capture, so a start that fails below leaves nothing disposed for Stop
        // or Dispose to use again.
        _session?.Dispose();
        _session = null;
        _stopRequested = false;
        // The model is ready before capture starts; a cancellation here leaves no capture created.
        await WhisperModelHost.EnsureAsync(_paths, cancellationToken).ConfigureAwait(false);
        var playbackDevice = DescribePlaybackDevice();
        // The parameterless loopback capture uses the default render device.
        _capture = new WasapiLoopbackCapture();
        _sampleRate = _capture.WaveFormat.SampleRate;
        _preRollLimit = (int)(_sampleRate * 0.30);
        _silenceSamples = 0;
        _inSpeech = false;
        lock (_audioGate)
        {
            _speech.Clear();
            _preRoll.Clear();
        }
        _session = new CancellationTokenSource();
        _utterances = new LiveUtteranceQueue();
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;

        try
        {
            _capture.StartRecording();
            _processLoop = Task.Run(() => ProcessLoopAsync(_session.Token));
            IsListening = true;
        }
        catch
        {
            // Stop releases the partly started session before the exception reaches the caller.
            Stop();
            throw;
        }

        _logger.LogInformation("Meeting playback capture started at {SampleRate} Hz from {Device}.", _sampleRate, playbackDevice);
        progress?.Report("Listening to meeting audio from \"" + playbackDevice + "\". Your microphone is not used.");
    }

    public void Stop()
    {
        // Returns only when no capture exists and listening is off, such as before the first
        // start.
        if (_capture is null && !IsListening)
        {
            return;
        }

        _stopRequested = true;
        IsListening = false;
        // Speech is reported off even when no utterance is open.
        SpeechDetected?.Invoke(this, false);
        // Flushes before stopping the capture and completing the queue, so the last utterance can
        // still be queued; the session is not cancelled, so the processing loop transcribes what
        // is queued and then ends with the completed queue.
        FlushUtterance();
        try
        {
            _capture?.StopRecording();
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Stopping meeting playback capture failed.");
        }
        _utterances?.Complete();
        _logger.LogInformation("Meeting playback capture stopped.");
    }

    public void Dispose()
    {
        Stop();
        _capture?.Dispose();
        _capture = null;
        // Cancelling the session also stops a transcription still running, which Stop alone lets
        // finish.
        _session?.Cancel();
        _session?.Dispose();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs args)
    {
        // Read once, so a start that swaps the capture cannot change it mid-call.
        var capture = _capture;
        if (capture is null || args.BytesRecorded <= 0)
        {
            return;
        }

        // WASAPI reports its float mix format as WaveFormatExtensible; WasapiSamples reads that
        // as float, where an Encoding check alone would have turned every chunk into silence.
        var mono = WasapiSamples.ToMono(args.Buffer, args.BytesRecorded, capture.WaveFormat);
        if (mono.Length == 0)
        {
            return;
        }

        // One loud or quiet decision per chunk, taken before the lock.
        var loud = AudioResampler.RootMeanSquare(mono) >= SpeechThreshold;
        var emitSpeechState = false;
        var speechStarted = false;
        float[]? completed = null;
        float[]? partial = null;

        lock (_audioGate)
        {
            foreach (var sample in mono)
            {
                // Every chunk enters the pre-roll, speech or not, trimmed to _preRollLimit, so at
                // onset it holds the latest 0.30 s ending with this chunk.
                _preRoll.Enqueue(sample);
                while (_preRoll.Count > _preRollLimit)
                {
                    _preRoll.Dequeue();
                }
            }

            if (loud)
            {
                if (!_inSpeech)
                {
                    // On speech onset the pre-roll is added before this chunk; the pre-roll
                    // already ends with this chunk, which is added below, so it is left out here.
                    _speech.AddRange(_preRoll.Take(Math.Max(0, _preRoll.Count - mono.Length)));
                    _inSpeech = true;
                    _partialBaseline = 0;
                    emitSpeechState = true;
                    speechStarted = true;
                }

                _silenceSamples = 0;
                _speech.AddRange(mono);
            }
            else if (_inSpeech)
            {
                _speech.AddRange(mono);
                _silenceSamples += mono.Length;
                // 0.45 s of accumulated quiet, 21,600 samples at 48 kHz, closes the utterance with
                // the quiet tail included; any loud chunk resets the count.
                if (_silenceSamples >= (int)(_sampleRate * 0.45))
                {
                    completed = TakeUtterance();
                    emitSpeechState = true;
                    speechStarted = false;
                }
            }

            // The 12 s cap, 576,000 samples at 48 kHz, closes long speech as final; further speech
            // opens a new utterance, with pre-roll, only at the next loud chunk.
            if (_inSpeech && _speech.Count >= _sampleRate * 12)
            {
                completed = TakeUtterance();
                emitSpeechState = true;
                speechStarted = false;
            }

            // A partial needs at least 0.5 s of speech and 1.15 s more than the last partial,
            // 24,000 and 55,200 samples at 48 kHz, and copies the whole utterance so far.
            if (completed is null && _inSpeech && _speech.Count >= _sampleRate / 2
                && _speech.Count - _partialBaseline >= (int)(_sampleRate * 1.15))
            {
                partial = _speech.ToArray();
                _partialBaseline = _speech.Count;
            }
        }

        // Events and queue writes happen after the lock is released, so handlers never run while
        // _audioGate is held.
        if (emitSpeechState)
        {
            SpeechDetected?.Invoke(this, speechStarted);
        }

        if (partial?.Length > 0)
        {
            _utterances?.QueuePartial(partial);
        }

        if (completed?.Length > 0)
        {
            _utterances?.QueueFinal(completed);
        }
    }

    /// <summary>
    /// Callers hold _audioGate; every per-utterance field is reset so the next loud chunk starts
    /// fresh.
    /// </summary>
    private float[] TakeUtterance()
    {
        var utterance = _speech.ToArray();
        _speech.Clear();
        _inSpeech = false;
        _silenceSamples = 0;
        _partialBaseline = 0;
        return utterance;
    }

    private void FlushUtterance()
    {
        float[]? utterance = null;
        lock (_audioGate)
        {
            // At stop only more than 0.5 s of speech is queued; shorter fragments are discarded.
            if (_speech.Count > _sampleRate / 2)
            {
                utterance = TakeUtterance();
            }
            else
            {
                _speech.Clear();
                _inSpeech = false;
            }
        }

        if (utterance?.Length > 0)
        {
            _utterances?.QueueFinal(utterance);
        }
    }

    private async Task ProcessLoopAsync(CancellationToken cancellationToken)
    {
        // The queue is read once at start, so a later session's new queue is not read by this
        // loop.
        var utterances = _utterances;
        if (utterances is null)
        {
            return;
        }

        try
        {
            await foreach (var (speech, final) in utterances.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                var audio = AudioResampler.ToMono16K(speech, _sampleRate);
                // 8,000 samples at 16 kHz is 0.5 s; shorter audio is not transcribed.
                if (audio.Length < 8_000)
                {
                    continue;
                }

                var text = CleanTranscript(await WhisperModelHost.TranscribeAsync(audio, cancellationToken).ConfigureAwait(false));
                if (!string.IsNullOrWhiteSpace(text))
                {
                    if (final)
                    {
                        TextRecognized?.Invoke(this, text);
                    }
                    else
                    {
                        PartialTextRecognized?.Invoke(this, text);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Meeting transcription stopped.");
            // A failure during a requested stop is only logged.
            if (!_stopRequested)
            {
                ListeningStopped?.Invoke(this, "Meeting audio could not be transcribed.");
            }
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        // Cleared even for requested stops, so IsListening follows the device.
        IsListening = false;
        if (_stopRequested)
        {
            return;
        }

        var message = args.Exception is null
            ? "Meeting audio capture stopped."
            : "Meeting audio capture stopped. Check the default playback device.";
        _logger.LogWarning(args.Exception, "Meeting playback capture stopped unexpectedly.");
        ListeningStopped?.Invoke(this, message);
    }

    private static string DescribePlaybackDevice()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // Used only for the name shown to the user; the capture opens the default device on
            // its own.
            using var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            return string.IsNullOrWhiteSpace(device.FriendlyName) ? "the default speakers" : device.FriendlyName;
        }
        catch (Exception exception)
        {
            // Any failure to reach the default device is reported as a missing playback device
            // with the cause attached.
            throw new InterviewPracticeException("No playback device was found. Connect speakers or a headset and set the meeting audio to the Windows default output.", exception);
        }
    }

    private static string CleanTranscript(string text)
    {
        var cleaned = text.Trim();
        if (cleaned.Length == 0)
        {
            return "";
        }

        // Brackets, parentheses, periods, ! ? and spaces are trimmed and the rest lowercased
        // before comparing: "[BLANK_AUDIO]" becomes "blank_audio" and "Thank you." becomes "thank
        // you", both returned as empty; other text is returned trimmed but otherwise unchanged.
        var normalized = cleaned.Trim('[', ']', '(', ')', '.', '!', '?', ' ').ToLowerInvariant();
        if (normalized is "blank_audio" or "silence" or "music" or "thank you" or "thanks for watching" or "you")
        {
            return "";
        }

        return cleaned;
    }
}
