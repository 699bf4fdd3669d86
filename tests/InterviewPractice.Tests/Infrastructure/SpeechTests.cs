/*
 * Tests the Deepgram speech pipeline: the listen-message parser, conversion of WASAPI buffers to
 * mono floats, and the live utterance queue. It also runs the streaming transcriber, fed a
 * synthetic tone, against a WebSocket listen endpoint. Most socket tests use the listen route on
 * the StandInFixture server; one starts its own Kestrel app whose socket closes after every
 * result, to prove reconnecting. ToneTranscriber subclasses DeepgramCaptureTranscriber so a test
 * can start it directly over ToneCapture instead of an audio device, and FixedKey hands it a
 * chosen key.
 */
using System.Net;
using System.Net.WebSockets;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Infrastructure.Speech;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;

namespace InterviewPractice.Tests.Infrastructure;

public sealed class SpeechTests(StandInFixture server) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// Each row pairs one server message with the record the parser should give. The err_code shape
    /// counts as an Error with err_msg as its text, and unknown types such as Metadata become
    /// Ignore.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"Results\",\"is_final\":true,\"channel\":{\"alternatives\":[{\"transcript\":\"hello there\",\"confidence\":0.91}]}}", "Results", "hello there", true, 0.91, null)]
    [InlineData("{\"type\":\"Results\",\"is_final\":false,\"channel\":{\"alternatives\":[{\"transcript\":\"hel\"}]}}", "Results", "hel", false, null, null)]
    [InlineData("{\"type\":\"SpeechStarted\",\"timestamp\":1.2}", "SpeechStarted", null, false, null, null)]
    [InlineData("{\"type\":\"UtteranceEnd\"}", "UtteranceEnd", null, false, null, null)]
    [InlineData("{\"type\":\"Error\",\"description\":\"Invalid credentials\"}", "Error", null, false, null, "Invalid credentials")]
    [InlineData("{\"err_code\":\"INSUFFICIENT_PERMISSIONS\",\"err_msg\":\"No credit left\"}", "Error", null, false, null, "No credit left")]
    [InlineData("{\"type\":\"Metadata\"}", "Ignore", null, false, null, null)]
    public void DeepgramMessageParser_reads_each_message_kind(string json, string kind, string? transcript, bool isFinal, double? confidence, string? error)
    {
        Assert.Equal(new DeepgramServerMessage(kind, transcript, isFinal, confidence, error), DeepgramMessageParser.Parse(json));
    }

    [Fact]
    public void WasapiSamples_averages_channels_for_float_and_16_bit()
    {
        // These are two stereo float frames: (0.5 + -0.1) / 2 = 0.2 and (1 + 1) / 2 = 1.
        var floats = new[] { 0.5f, -0.1f, 1f, 1f };
        var floatBytes = new byte[floats.Length * 4];
        Buffer.BlockCopy(floats, 0, floatBytes, 0, floatBytes.Length);
        Assert.Equal([0.2f, 1f], WasapiSamples.ToMono(floatBytes, floatBytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2)));
        // A 32-bit WaveFormatExtensible is read as float too, giving the same result.
        Assert.Equal([0.2f, 1f], WasapiSamples.ToMono(floatBytes, floatBytes.Length, new WaveFormatExtensible(48_000, 32, 2)));

        // The bytes are 16-bit little-endian: 0x4000 is 16384, or 0.5 of 32768, and 0xC000 gives
        // -0.5. The odd trailing byte is ignored.
        var pcm = new byte[] { 0x00, 0x40, 0x00, 0xC0, 0xFF };
        Assert.Equal([0.5f, -0.5f], WasapiSamples.ToMono(pcm, pcm.Length, new WaveFormat(16_000, 16, 1)));
        // 24-bit input is not converted and yields no samples.
        Assert.Empty(WasapiSamples.ToMono(new byte[6], 6, new WaveFormat(16_000, 24, 1)));
    }

    [Fact]
    public async Task LiveUtteranceQueue_keeps_order_and_ends_after_complete()
    {
        var queue = new LiveUtteranceQueue();
        // Items queued before Complete are read in order with their partial or final flag. The
        // item queued after Complete is dropped, and ReadAllAsync ends once the queue drains.
        queue.QueuePartial([1f]);
        queue.QueueFinal([1f, 2f]);
        queue.QueuePartial([3f]);
        queue.Complete();
        queue.QueueFinal([9f]);
        var read = new List<(float[] Speech, bool Final)>();
        await foreach (var item in queue.ReadAllAsync()) read.Add(item);
        Assert.Equal([(1, false), (2, true), (1, false)], read.Select(item => (item.Speech.Length, item.Final)));
    }

    private DeepgramOptions Listen() => new() { ListenUrl = new UriBuilder(server.Http) { Scheme = "ws", Path = "v1/listen" }.Uri.ToString().TrimEnd('/') };

    [Fact]
    public async Task Streaming_transcription_sends_audio_and_raises_speech_and_text()
    {
        using var transcriber = new ToneTranscriber(new TestKeys(), Listen());
        var finals = new List<string>();
        var speech = new List<bool>();
        var stopped = new List<string>();
        var finalSeen = new TaskCompletionSource();
        // Handlers may run on other threads, so the lists are locked; the first final text
        // completes finalSeen.
        transcriber.TextRecognized += (_, text) => { lock (finals) finals.Add(text); finalSeen.TrySetResult(); };
        transcriber.SpeechDetected += (_, active) => { lock (speech) speech.Add(active); };
        transcriber.ListeningStopped += (_, message) => stopped.Add(message);

        await transcriber.StartAsync();
        Assert.True(transcriber.IsListening);
        // Waits up to 20 seconds for a final transcript before stopping.
        await finalSeen.Task.WaitAsync(TimeSpan.FromSeconds(20));
        transcriber.Stop();

        // The first final text starts with "heard 1." and the first speech event reports speech
        // starting. A Stop the caller asks for raises no ListeningStopped message.
        Assert.False(transcriber.IsListening);
        Assert.StartsWith("heard 1.", finals[0]);
        Assert.True(speech[0]);
        Assert.Empty(stopped);
    }

    [Fact]
    public async Task Drops_that_each_follow_results_reconnect_without_failing()
    {
        // A listen socket that sends one result and then closes: no two drops come in a row.
        var connections = 0;
        var done = new TaskCompletionSource();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free loopback port.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        await using var app = builder.Build();
        app.UseWebSockets();
        app.Map("/v1/listen", async (HttpContext context) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The fifth accepted connection ends the wait; every connection sends one final result
            // and then closes normally.
            if (Interlocked.Increment(ref connections) == 5) done.TrySetResult();
            await socket.SendAsync("{\"type\":\"Results\",\"is_final\":true,\"channel\":{\"alternatives\":[{\"transcript\":\"hello\"}]}}"u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "recycle", CancellationToken.None);
        });
        await app.StartAsync();

        using var transcriber = new ToneTranscriber(new TestKeys(), new DeepgramOptions { ListenUrl = "ws" + app.Urls.Single()[4..] + "/v1/listen" });
        var stopped = new List<string>();
        // A ListeningStopped would also end the wait, and would then fail the Assert.Empty below.
        transcriber.ListeningStopped += (_, message) => { stopped.Add(message); done.TrySetResult(); };
        await transcriber.StartAsync();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        transcriber.Stop();

        Assert.Empty(stopped);
        // At least five connections means the transcriber reconnected after each drop instead of
        // giving up.
        Assert.True(connections >= 5);
    }

    [Fact]
    public async Task A_refused_speech_key_fails_the_start_with_its_message()
    {
        // Key "wrong" swaps in FixedKey, so the listen endpoint refuses it and StartAsync throws
        // with a fixed message.
        using var transcriber = new ToneTranscriber(new TestKeys(), Listen(), key: "wrong");
        var failure = await Assert.ThrowsAsync<InterviewPracticeException>(transcriber.StartAsync);
        Assert.Equal("Deepgram rejected the speech API key.", failure.Message);
        Assert.False(transcriber.IsListening);
    }

    [Fact]
    public async Task Dictation_reports_a_microphone_that_cannot_start()
    {
        // There is no Windows audio device here, so opening the microphone fails after the key is fetched.
        using var dictation = new SpeechToTextService(new TestKeys(), Listen(), NullLogger<DeepgramMicrophoneTranscriber>.Instance);
        var stopped = new TaskCompletionSource<string>();
        dictation.ListeningStopped += (_, message) => stopped.TrySetResult(message);
        // Start does not throw; the failure arrives later through ListeningStopped, whose message
        // must begin with the microphone text.
        dictation.Start(_ => { }, null);
        Assert.StartsWith("The microphone could not be started.", await stopped.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(dictation.IsListening);
    }

    /// <summary>The app's streaming transcriber over a capture that plays one second of tone, then quiet.</summary>
    private sealed class ToneTranscriber(InterviewPractice.Core.Interfaces.IProviderCredentialSource keys, DeepgramOptions options, string? key = null)
        : DeepgramCaptureTranscriber(key is null ? keys : new FixedKey(key), options, NullLogger.Instance)
    {
        /// <summary>
        /// These overrides supply the source name and messages the base class reports. StartAsync
        /// exposes the protected StartCoreAsync, and OpenCapture hands the base a ToneCapture.
        /// </summary>
        protected override string SourceName => "Tone";
        protected override string StartFailureMessage => "The tone could not start.";
        protected override string StoppedMessage => "The tone stopped.";
        public Task StartAsync() => StartCoreAsync(CancellationToken.None);
        protected override IWaveCapture OpenCapture() => new ToneCapture();
    }

    private sealed class FixedKey(string key) : InterviewPractice.Core.Interfaces.IProviderCredentialSource
    {
        /// <summary>
        /// Returns the same key whichever provider is asked for.
        /// </summary>
        public Task<string?> GetRequiredKeyAsync(string provider, CancellationToken cancellationToken) => Task.FromResult<string?>(key);
    }

    private sealed class ToneCapture : IWaveCapture
    {
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// The format is 48 kHz mono 32-bit float, so each 960-sample frame is 20 ms.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 1);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        /// <summary>
        /// The loop runs on the thread pool and raises DataAvailable from there until StopRecording
        /// cancels _stop.
        /// </summary>
        public void StartRecording() => _ = Task.Run(async () =>
        {
            // 20 ms frames: 60 of a 440 Hz tone, then quiet until stopped.
            for (var frame = 0; !_stop.IsCancellationRequested; frame++)
            {
                var samples = new float[960];
                if (frame < 60)
                    for (var index = 0; index < samples.Length; index++) samples[index] = 0.3f * MathF.Sin(2 * MathF.PI * 440 * (frame * 960 + index) / 48_000f);
                var bytes = new byte[samples.Length * 4];
                Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
                // Waiting 5 ms per 20 ms frame feeds audio about four times faster than real time.
                await Task.Delay(5);
            }
        });

        /// <summary>
        /// Cancels the frame loop first, then raises RecordingStopped.
        /// </summary>
        public void StopRecording()
        {
            _stop.Cancel();
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => _stop.Dispose();
    }
}
