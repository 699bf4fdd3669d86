/*
 * Streams captured audio to Deepgram's live transcription WebSocket and turns its replies into
 * events. A start opens a capture source supplied by a subclass, encodes each captured frame into
 * a queue, connects, and runs a send loop and a receive loop per connection. When either loop
 * ends, the other is cancelled, the socket is closed, and the connection is re-established after a
 * growing delay, unless a stop was requested or too many drops happened in a row. Capture
 * callbacks, the streaming loops and Stop run on different threads and share the capture, encoder,
 * queue and flags. Stop or a single failure tears everything down, and the next start waits for
 * the previous run to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace InterviewPractice.Infrastructure.Speech;

public abstract class DeepgramCaptureTranscriber : IDisposable
{
    /// <summary>
    /// Vocabulary boost terms; ListenUri adds them only to nova-3 requests.
    /// </summary>
    private static readonly string[] Keyterms =
    [
        "SQL", "API", "REST", "GraphQL", "Kubernetes", "Docker", "Terraform", "Python", "JavaScript", "TypeScript", "dependency injection", "async", "microservices", "CI/CD"
    ];

    private readonly IProviderCredentialSource _secrets;
    private readonly string _listenUrl;
    /// <summary>
    /// Serialises calls into the stateful encoder, since capture callbacks may overlap.
    /// </summary>
    private readonly object _audioGate = new();
    /// <summary>
    /// Held by Stop so that its checks and teardown happen as one step against concurrent callers.
    /// </summary>
    private readonly object _stateGate = new();
    private IWaveCapture? _capture;
    private StreamingPcmEncoder? _encoder;
    /// <summary>
    /// Unbounded queue of encoded chunks between capture callbacks and the send loop; it outlives
    /// individual connections, so audio captured during a reconnect delay is sent once the next
    /// socket is up.
    /// </summary>
    private Channel<byte[]>? _audio;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _session;
    /// <summary>
    /// Starts as a completed task so the first StartCoreAsync does not wait on anything.
    /// </summary>
    private Task _run = Task.CompletedTask;
    private bool _acceptAudio;
    private bool _stopRequested;
    /// <summary>
    /// Set by a non-fatal server error; it ends the receive loop, and RunAsync clears it before
    /// reconnecting.
    /// </summary>
    private bool _recycleConnection;
    /// <summary>
    /// Reset per connection; true once any Results message arrives, which resets the reconnect
    /// count.
    /// </summary>
    private bool _resultsReceived;
    /// <summary>
    /// An int so that Interlocked.Exchange can let only the first failure per session through;
    /// StartCoreAsync resets it to 0.
    /// </summary>
    private int _failed;

    protected DeepgramCaptureTranscriber(IProviderCredentialSource secrets, DeepgramOptions options, ILogger logger)
    {
        _secrets = secrets;
        _listenUrl = options.ListenUrl;
        Logger = logger;
    }

    protected ILogger Logger { get; }
    protected abstract string SourceName { get; }
    protected abstract string StartFailureMessage { get; }
    protected abstract string StoppedMessage { get; }
    public bool IsListening { get; private set; }
    /// <summary>
    /// TextRecognized carries final results, PartialTextRecognized interim ones, SpeechDetected
    /// true or false on voice start and end or on stop, and ListeningStopped a reason only when the
    /// session fails, not when Stop is called.
    /// </summary>
    public event EventHandler<string>? TextRecognized;
    public event EventHandler<string>? PartialTextRecognized;
    public event EventHandler<bool>? SpeechDetected;
    public event EventHandler<string>? ListeningStopped;

    protected abstract IWaveCapture OpenCapture();

    /// <summary>
    /// Setup order matters: capture, encoder and queue exist before the socket connects, and
    /// handlers plus the run loop are in place before recording starts, so the first frames have
    /// somewhere to go.
    /// </summary>
    protected async Task StartCoreAsync(CancellationToken cancellationToken)
    {
        if (IsListening) return;
        // Waits for the previous session's loops to finish, since Stop only signals them and does
        // not wait.
        await _run.ConfigureAwait(false);
        _stopRequested = false;
        _failed = 0;
        _recycleConnection = false;

        // The key is fetched before the device is opened, so a missing key leaves no capture to
        // release.
        var apiKey = await _secrets.GetRequiredKeyAsync("deepgram", cancellationToken).ConfigureAwait(false);
        try { _capture = OpenCapture(); }
        catch (InterviewPracticeException) { throw; }
        catch (Exception exception) { throw new InterviewPracticeException(StartFailureMessage, exception); }

        // A non-positive rate would make encoding impossible, so the capture is released and start
        // fails.
        var sampleRate = _capture.WaveFormat.SampleRate;
        if (sampleRate <= 0)
        {
            ReleaseCapture();
            throw new InterviewPracticeException(StartFailureMessage);
        }
        // The listen URI tells the server to expect 16 kHz mono linear16, so the encoder's output
        // chunks are sent under that description.
        _encoder = new StreamingPcmEncoder(sampleRate);
        // One reader, the send loop, and possibly several writers, the capture callbacks.
        _audio = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

        // Each session gets a fresh token source; cancelling it ends RunAsync and every loop it
        // starts.
        _session?.Dispose();
        _session = new CancellationTokenSource();
        ClientWebSocket socket;
        // On connection failure, both the token source and the opened capture are released before
        // the exception propagates.
        try { socket = await ConnectAsync(apiKey, cancellationToken).ConfigureAwait(false); }
        catch
        {
            _session.Dispose();
            _session = null;
            ReleaseCapture();
            throw;
        }

        _socket = socket;
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
        // Runs in the background and is awaited only by the next StartCoreAsync.
        _run = RunAsync(socket, _session.Token);

        try
        {
            // Set before StartRecording so frames delivered immediately are not discarded by
            // OnDataAvailable.
            _acceptAudio = true;
            _capture.StartRecording();
            IsListening = true;
        }
        catch (Exception exception)
        {
            // Stop undoes everything already set up, including the running loop and open socket,
            // before the failure is reported.
            Stop();
            throw new InterviewPracticeException(StartFailureMessage, exception);
        }

        Logger.LogInformation("{Source} transcription started at {SampleRate} Hz, {BitsPerSample}-bit, {Channels} channel(s).", SourceName, sampleRate, _capture.WaveFormat.BitsPerSample, _capture.WaveFormat.Channels);
    }

    /// <summary>
    /// Signals teardown without waiting: completes the queue, cancels the session and releases the
    /// device, then tells listeners that speech has ended.
    /// </summary>
    public void Stop()
    {
        lock (_stateGate)
        {
            // Makes repeated calls, including the one Fail queues after an earlier Stop, do
            // nothing.
            if (_capture is null && !IsListening && _socket is null) return;
            _stopRequested = true;
            _acceptAudio = false;
            IsListening = false;
            // Completing the writer ends the send loop's read once the queue drains.
            _audio?.Writer.TryComplete();
            _session?.Cancel();
            ReleaseCapture();
        }
        // Raised outside the lock so listener code never runs while the state lock is held.
        Raise(SpeechDetected, false);
        Logger.LogInformation("{Source} transcription stopped.", SourceName);
    }

    public void Dispose()
    {
        Stop();
        _session?.Dispose();
    }

    private async Task<ClientWebSocket> ConnectAsync(string apiKey, CancellationToken cancellationToken)
    {
        using var scope = Logger.BeginScope(new Dictionary<string, object?>
        {
            ["http.endpoint"] = _listenUrl, ["feature"] = "Speech", ["operation"] = "Connect"
        });
        Exception? last = null;
        // Tries nova-3 first and falls back to nova-2. Cancellation disposes the socket and is
        // rethrown, so it stops the attempt immediately and the second model is not tried.
        foreach (var model in new[] { "nova-3", "nova-2" })
        {
            var socket = new ClientWebSocket();
            // Deepgram reads the API key from this header during the WebSocket handshake.
            socket.Options.SetRequestHeader("Authorization", "Token " + apiKey);
            // Pings keep an idle connection open during silences.
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
            try
            {
                await socket.ConnectAsync(ListenUri(model), cancellationToken).ConfigureAwait(false);
                Logger.LogInformation("Deepgram streaming connected with {Model} for {Source}.", model, SourceName);
                return socket;
            }
            catch (OperationCanceledException)
            {
                socket.Dispose();
                throw;
            }
            catch (Exception exception)
            {
                last = exception;
                socket.Dispose();
                Logger.LogWarning(exception, "Deepgram {Model} connection failed for {Source}.", model, SourceName);
            }
        }
        throw MapConnectionFailure(last);
    }

    /// <summary>
    /// Builds the streaming query; vad_events and utterance_end_ms make the server send the
    /// SpeechStarted and UtteranceEnd messages that HandleMessage maps to SpeechDetected.
    /// </summary>
    private Uri ListenUri(string model)
    {
        var options = new List<string>
        {
            "model=" + Uri.EscapeDataString(model),
            "language=en",
            "smart_format=true",
            "punctuate=true",
            "interim_results=true",
            "endpointing=400",
            "utterance_end_ms=1000",
            "vad_events=true",
            "encoding=linear16",
            "sample_rate=16000",
            "channels=1",
            "numerals=true"
        };

        // Terms are escaped one by one, e.g. "CI/CD" becomes keyterm=CI%2FCD and "dependency
        // injection" becomes keyterm=dependency%20injection.
        if (model == "nova-3")
            foreach (var term in Keyterms)
                options.Add("keyterm=" + Uri.EscapeDataString(term));

        // The parameters are appended after a "?", so the configured URL must not already contain
        // a query string.
        return new Uri(_listenUrl + "?" + string.Join('&', options));
    }

    /// <summary>
    /// Searches the whole exception text, including inner exceptions, for 401 or 403; a handshake
    /// error mentioning 401 becomes a rejected key, while anything else, including no exception at
    /// all, becomes an unreachable service.
    /// </summary>
    private static InterviewPracticeException MapConnectionFailure(Exception? exception)
    {
        var message = exception?.ToString() ?? "";
        if (message.Contains("401", StringComparison.Ordinal) || message.Contains("403", StringComparison.Ordinal))
        {
            return new InterviewPracticeException("Deepgram rejected the speech API key.", exception!);
        }
        return new InterviewPracticeException("Deepgram could not be reached. Check the internet connection.", exception);
    }

    /// <summary>
    /// Owns the connection for the whole session: runs one connection at a time, closes it, and
    /// decides whether to reconnect or fail.
    /// </summary>
    private async Task RunAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        using var scope = Logger.BeginScope(new Dictionary<string, object?>
        {
            ["http.endpoint"] = _listenUrl, ["feature"] = "Speech", ["operation"] = "Stream"
        });
        var reconnects = 0;
        while (!cancellationToken.IsCancellationRequested && !_stopRequested)
        {
            _resultsReceived = false;
            // A per-connection token, so ending one loop can cancel its partner without cancelling
            // the session.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var send = SendLoopAsync(socket, linked.Token);
            var receive = ReceiveLoopAsync(socket, linked.Token);
            // Whichever loop ends first, whether by close, server error, send failure or stop,
            // ends the connection.
            try { await Task.WhenAny(send, receive).ConfigureAwait(false); }
            catch (Exception exception) { Logger.LogDebug(exception, "Deepgram stream ended for {Source}.", SourceName); }
            // Cancels the surviving loop, then waits for both so that neither still touches the
            // socket when it is closed.
            linked.Cancel();
            try { await Task.WhenAll(send, receive).ConfigureAwait(false); }
            catch (Exception exception) { Logger.LogDebug(exception, "Deepgram stream tasks ended for {Source}.", SourceName); }
            await CloseSocketAsync(socket).ConfigureAwait(false);

            // A requested stop ends the loop quietly, without a failure event.
            if (_stopRequested || cancellationToken.IsCancellationRequested) return;

            if (_recycleConnection)
            {
                _recycleConnection = false;
                Logger.LogInformation("Deepgram asked {Source} to reconnect.", SourceName);
            }
            // A recycle request counts toward the reconnect limit too. A connection that delivered
            // results starts the count again, so only the fourth drop in a row ends the session
            // with a failure.
            if (_resultsReceived) reconnects = 0;
            reconnects++;
            if (reconnects > 3)
            {
                Fail("Deepgram closed the connection.");
                return;
            }

            try
            {
                // Backoff grows with the attempt number: waits of 1, 2 and 3 seconds before the
                // first, second and third reconnects.
                await Task.Delay(TimeSpan.FromSeconds(reconnects), cancellationToken).ConfigureAwait(false);
                // The key is fetched again on every reconnect rather than reused from the start.
                var key = await _secrets.GetRequiredKeyAsync("deepgram", cancellationToken).ConfigureAwait(false);
                socket = await ConnectAsync(key, cancellationToken).ConfigureAwait(false);
                // Published so that Stop's check sees a live socket during the session.
                _socket = socket;
                Logger.LogInformation("Deepgram reconnected for {Source}.", SourceName);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Deepgram reconnect failed for {Source}.", SourceName);
                // ConnectAsync's own exception already carries a rejected-key or unreachable
                // message, so that message is surfaced.
                Fail(exception is InterviewPracticeException known ? known.Message : "Deepgram could not be reached. Check the internet connection.");
                return;
            }
        }
    }

    /// <summary>
    /// Closes and disposes one socket, clearing _socket only if it still refers to this socket, so
    /// a newer connection's reference is never erased.
    /// </summary>
    private async Task CloseSocketAsync(ClientWebSocket socket)
    {
        try
        {
            var state = socket.State;
            // Close is attempted only in states that allow it; CancellationToken.None keeps the
            // already-cancelled session token from aborting the close.
            if (state is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) { Logger.LogDebug(exception, "Deepgram socket close failed."); }
        finally
        {
            try { socket.Dispose(); }
            catch (Exception exception) { Logger.LogDebug(exception, "Deepgram socket dispose failed."); }
            if (ReferenceEquals(_socket, socket)) _socket = null;
        }
    }

    /// <summary>
    /// Drains queued chunks onto the socket until cancelled or the queue completes. Chunks read
    /// while the socket is not open are dropped.
    /// </summary>
    private async Task SendLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var reader = _audio?.Reader;
        if (reader is null) return;
        try
        {
            await foreach (var chunk in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                if (socket.State == WebSocketState.Open && chunk.Length > 0)
                    await socket.SendAsync(new ArraySegment<byte>(chunk), WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (ChannelClosedException) { }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            Logger.LogDebug(exception, "Deepgram send loop ended for {Source}.", SourceName);
        }

        try
        {
            if (socket.State == WebSocketState.Open)
            {
                // After streaming ends, a CloseStream text message asks the server to finish the
                // stream; it uses no token because the loop's token is usually already cancelled.
                var close = Encoding.UTF8.GetBytes("{\"type\":\"CloseStream\"}");
                await socket.SendAsync(new ArraySegment<byte>(close), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            Logger.LogDebug(exception, "Deepgram close message was not sent.");
        }
    }

    /// <summary>
    /// Reassembles fragmented WebSocket frames into whole JSON messages and hands each to
    /// HandleMessage.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Messages larger than 8 KB arrive in several reads and are accumulated in the memory
        // stream until EndOfMessage.
        var buffer = new byte[8192];
        using var message = new System.IO.MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                // GetBuffer avoids a copy; the stream's length, not the buffer size, bounds the
                // decoded text.
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                // Resets the stream for the next message while keeping its capacity.
                message.SetLength(0);
                // Leaves the loop when HandleMessage asks to end the connection or a recycle was
                // requested, which lets RunAsync take over.
                if (!HandleMessage(json) || _recycleConnection) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException exception) { Logger.LogWarning(exception, "Deepgram connection closed for {Source}.", SourceName); }
        catch (Exception exception) { Logger.LogWarning(exception, "Deepgram receive loop ended for {Source}.", SourceName); }
    }

    /// <summary>
    /// Reports only the first failure of a session and none after a requested stop.
    /// </summary>
    private void Fail(string reason)
    {
        if (_stopRequested || Interlocked.Exchange(ref _failed, 1) != 0) return;
        Raise(ListeningStopped, reason);
        // Stop is queued on the thread pool, so the caller (the run loop, receive loop or capture
        // callback) does not block on the state lock or device teardown.
        Task.Run(Stop);
    }

    /// <summary>
    /// Returns false when the current connection should end; any other message, or one that fails
    /// to parse, keeps the loop running.
    /// </summary>
    private bool HandleMessage(string json)
    {
        try
        {
            var message = DeepgramMessageParser.Parse(json);
            switch (message.Kind)
            {
                case "SpeechStarted": Raise(SpeechDetected, true); return true;
                case "UtteranceEnd": Raise(SpeechDetected, false); return true;
                // Marks that this connection produced results, which resets the reconnect count in
                // RunAsync.
                case "Results": _resultsReceived = true; PublishTranscript(message); return true;
                // Fatal errors end the session; others set _recycleConnection so RunAsync
                // reconnects, and each such reconnect counts toward the limit of three.
                case "Error":
                    Logger.LogWarning("Deepgram returned an error for {Source}: {Error}", SourceName, message.Error);
                    if (IsFatalDeepgramError(message.Error))
                    {
                        Fail(message.Error ?? "Deepgram stopped the transcription.");
                        return false;
                    }
                    _recycleConnection = true;
                    return false;
                // Unrecognised kinds, including Ignore, are accepted silently.
                default: return true;
            }
        }
        catch (Exception exception)
        {
            Logger.LogDebug(exception, "Deepgram message was skipped for {Source}.", SourceName);
            return true;
        }
    }

    /// <summary>
    /// Case-insensitive substring match on the error text, e.g. "Insufficient credits" matches
    /// "credit" and is fatal; a null or blank error is not fatal and leads to a reconnect.
    /// </summary>
    private static bool IsFatalDeepgramError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return false;
        return error.Contains("credential", StringComparison.OrdinalIgnoreCase)
            || error.Contains("unauthorized", StringComparison.OrdinalIgnoreCase)
            || error.Contains("forbidden", StringComparison.OrdinalIgnoreCase)
            || error.Contains("payment", StringComparison.OrdinalIgnoreCase)
            || error.Contains("credit", StringComparison.OrdinalIgnoreCase)
            || error.Contains("quota", StringComparison.OrdinalIgnoreCase);
    }

    private void PublishTranscript(DeepgramServerMessage message)
    {
        // Drops empty transcripts and those made only of punctuation or symbols, such as "..." or
        // "?".
        if (string.IsNullOrWhiteSpace(message.Transcript)) return;
        var text = message.Transcript.Trim();
        if (text.All(character => !char.IsLetterOrDigit(character))) return;
        // The confidence floor applies to final results only: a final at 0.10 is dropped and one
        // at 0.20 is raised, and a missing confidence never drops anything.
        if (message.IsFinal && message.Confidence is < 0.15)
        {
            Logger.LogDebug("Dropped a low-confidence Deepgram result ({Confidence}).", message.Confidence);
            return;
        }
        if (message.IsFinal) Raise(TextRecognized, text);
        else Raise(PartialTextRecognized, text);
    }

    /// <summary>
    /// Runs on the capture thread: converts each frame to mono, encodes it, and queues it for the
    /// send loop, swallowing per-frame errors so capture keeps running.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs args)
    {
        try
        {
            // Fields are copied to locals because Stop may set them to null on another thread
            // mid-callback.
            var capture = _capture;
            var encoder = _encoder;
            var audio = _audio;
            if (!_acceptAudio || capture is null || encoder is null || audio is null || args?.Buffer is null || args.BytesRecorded <= 0) return;
            var samples = WasapiSamples.ToMono(args.Buffer, args.BytesRecorded, capture.WaveFormat);
            if (samples.Length == 0) return;
            byte[] chunk;
            // The encoder may return an empty chunk when it is still buffering; such chunks are
            // not queued.
            lock (_audioGate) chunk = encoder.Write(samples);
            // TryWrite on an unbounded channel fails only once Stop has completed it, and late
            // frames are then dropped.
            if (chunk.Length > 0) audio.Writer.TryWrite(chunk);
        }
        catch (Exception exception) { Logger.LogDebug(exception, "{Source} audio frame was skipped.", SourceName); }
    }

    /// <summary>
    /// Distinguishes a requested stop from the device stopping on its own, which is treated as a
    /// session failure.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        IsListening = false;
        _acceptAudio = false;
        if (_stopRequested) return;
        Logger.LogWarning(args.Exception, "{Source} capture stopped unexpectedly.", SourceName);
        Fail(args.Exception?.Message ?? StoppedMessage);
    }

    /// <summary>
    /// Clears the field before anything else so concurrent callbacks see no capture. Handlers are
    /// detached before StopRecording, so the stop raised here is not handled as unexpected.
    /// </summary>
    private void ReleaseCapture()
    {
        var capture = _capture;
        _capture = null;
        _acceptAudio = false;
        if (capture is null) return;
        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        try { capture.StopRecording(); }
        catch (Exception exception) { Logger.LogDebug(exception, "Stopping {Source} capture failed.", SourceName); }
        capture.Dispose();
    }

    /// <summary>
    /// Listener exceptions are logged and contained, so a faulty subscriber cannot end the receive
    /// loop or capture callback.
    /// </summary>
    private void Raise<T>(EventHandler<T>? handler, T value)
    {
        if (handler is null) return;
        try { handler(this, value); }
        catch (Exception exception) { Logger.LogWarning(exception, "{Source} listener failed.", SourceName); }
    }
}


/// <summary>Microphone transcription using Deepgram's streaming service.</summary>
public sealed class DeepgramMicrophoneTranscriber : DeepgramCaptureTranscriber
{
    /// <summary>
    /// Set by StartAsync just before StartCoreAsync calls OpenCapture, which reads it.
    /// </summary>
    private string? _deviceId;
    public DeepgramMicrophoneTranscriber(IProviderCredentialSource secrets, DeepgramOptions options, ILogger<DeepgramMicrophoneTranscriber> logger) : base(secrets, options, logger) { }
    protected override string SourceName => "Microphone";
    protected override string StartFailureMessage => "The microphone could not be started. Check that a microphone is connected and set as the Windows default input.";
    protected override string StoppedMessage => "The microphone stopped. Check the default input device.";
    public Task StartAsync(string? microphoneId, CancellationToken cancellationToken) { _deviceId = microphoneId; return StartCoreAsync(cancellationToken); }

    protected override IWaveCapture OpenCapture()
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice device;
        // A blank id or the literal "microphone" selects the system default capture endpoint; any
        // other id is looked up, and the default is used if that lookup fails.
        if (!string.IsNullOrWhiteSpace(_deviceId) && !string.Equals(_deviceId, "microphone", StringComparison.OrdinalIgnoreCase))
        {
            try { device = enumerator.GetDevice(_deviceId); }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Selected microphone could not be opened. Using the default input.");
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            }
        }
        else
        {
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
        }

        // The device name is used only for logging, so a failure to read it is not allowed to stop
        // the start.
        var name = "the default microphone";
        try
        {
            if (!string.IsNullOrWhiteSpace(device.FriendlyName)) name = device.FriendlyName;
        }
        catch (Exception exception) { Logger.LogDebug(exception, "Microphone name could not be read."); }
        Logger.LogInformation("Microphone capture uses {Device}.", name);
        // The WASAPI capture is wrapped to satisfy IWaveCapture; the base class owns it from here
        // and disposes it in ReleaseCapture.
        return new WasapiCaptureAdapter(new WasapiCapture(device));
    }
}

/// <summary>Captures the other side of a call from the default playback device.</summary>
public class DeepgramLoopbackTranscriber : DeepgramCaptureTranscriber, IMeetingAudioTranscriber
{
    /// <summary>
    /// Set by StartAsync for OpenCapture, which reports which output device is being captured.
    /// </summary>
    private IProgress<string>? _progress;

    public DeepgramLoopbackTranscriber(IProviderCredentialSource secrets, DeepgramOptions options, ILogger<DeepgramLoopbackTranscriber> logger) : base(secrets, options, logger) { }

    /// <summary>
    /// Lets subclasses pass a logger of their own category.
    /// </summary>
    protected DeepgramLoopbackTranscriber(IProviderCredentialSource secrets, DeepgramOptions options, ILogger logger) : base(secrets, options, logger) { }
    protected override string SourceName => "Meeting audio";
    protected override string StartFailureMessage => "No playback device was found. Connect speakers or a headset and set the meeting audio to the Windows default output.";
    protected override string StoppedMessage => "Meeting audio capture stopped. Check that the meeting is still playing through Windows.";

    public Task StartAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        _progress = progress;
        return StartCoreAsync(cancellationToken);
    }

    protected override IWaveCapture OpenCapture()
    {
        var capture = new MeetingLoopbackCapture(Logger);
        // A failing progress reporter is logged and does not prevent capture from starting.
        try { _progress?.Report($"Listening to the other person's audio from {capture.Description}."); }
        catch (Exception exception) { Logger.LogDebug(exception, "Meeting audio status could not be reported."); }
        return capture;
    }
}

/// <summary>
/// Adds no behaviour to the loopback transcriber; it exists to give it a distinct type and logger
/// category.
/// </summary>
public sealed class InterviewMeetingAudio(IProviderCredentialSource secrets, DeepgramOptions options, ILogger<InterviewMeetingAudio> logger)
    : DeepgramLoopbackTranscriber(secrets, options, logger);
