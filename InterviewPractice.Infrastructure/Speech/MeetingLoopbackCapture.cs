/*
 * Combines loopback audio from the active Windows playback endpoints into one 48 kHz mono
 * IEEE-float stream behind IWaveCapture. The constructor opens a WasapiLoopbackCapture for each
 * distinct device that opens. On each device's capture thread, the buffer is reduced to mono,
 * resampled to 48 kHz and queued in that device's PlaybackTap. StartRecording starts the devices
 * and a background loop that every 20 ms takes one frame from each tap, combines them with
 * AudioMixer.ApplyLoudest and raises DataAvailable. The tap list is shared by capture threads, the
 * mix loop and stop calls under _gate, and each tap's queue under its own Gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// Mixes every active render endpoint so online meetings and separate playback
/// devices are transcribed through the same app audio pipeline.
/// </summary>
internal sealed class MeetingLoopbackCapture : IWaveCapture
{
    /// <summary>
    /// Every tap is resampled to this rate and the published WaveFormat uses it, so listeners
    /// receive 48,000 mono float samples per second.
    /// </summary>
    public const int MixRate = 48_000;
    /// <summary>
    /// 960 samples; it sets both the timer period and the length of every published frame.
    /// </summary>
    private const int FrameSamples = MixRate / 50; // 20 ms at 48 kHz.

    private readonly ILogger _logger;
    private readonly WaveFormat _format = WaveFormat.CreateIeeeFloatWaveFormat(MixRate, 1);
    private readonly object _gate = new();
    /// <summary>
    /// Taps that fail to start or whose device stops are removed here, so other threads read this
    /// list only through Snapshot.
    /// </summary>
    private readonly List<PlaybackTap> _taps = [];
    private CancellationTokenSource? _mix;
    private Task? _mixLoop;
    /// <summary>
    /// Set by StopRecording; it makes device callbacks, Publish and RaiseStopped return early, so
    /// no audio or stop event is raised during shutdown.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Swapped atomically from 0 to 1, so only the first StartRecording call goes on to start the
    /// devices and the mix loop.
    /// </summary>
    private int _started;

    public MeetingLoopbackCapture(ILogger logger)
    {
        _logger = logger;
        OpenPlaybackDevices();

        // Devices that fail to list or open are only logged, so an empty list here means none
        // could be captured.
        if (_taps.Count == 0)
        {
            throw new InterviewPracticeException("No playback device was found. Connect speakers or a headset and play the meeting through Windows.");
        }
    }

    public string Description { get; private set; } = "meeting playback";
    public WaveFormat WaveFormat => _format;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        _stopRequested = false;
        var started = 0;

        // Iterates a copy because RemoveTap edits _taps inside the loop; a device that fails to
        // start is removed and released while the others still start.
        foreach (var tap in _taps.ToArray())
        {
            try
            {
                tap.Capture.StartRecording();
                started++;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Playback device {Device} could not be started.", tap.Name);
                RemoveTap(tap);
            }
        }

        // Start fails only when every device failed, and in that case no mix loop is created.
        if (started == 0)
        {
            throw new InterviewPracticeException("Meeting audio could not be started. Check that the meeting is playing through a Windows speaker or headset.");
        }

        _mix = new CancellationTokenSource();
        _mixLoop = Task.Run(() => MixLoopAsync(_mix.Token));
        _logger.LogInformation("Meeting audio is mixed from {Devices}.", Description);
    }

    public void StopRecording()
    {
        // The flag is set first, so callbacks racing with the release below return instead of
        // queuing or publishing.
        _stopRequested = true;
        _mix?.Cancel();

        // Each tap is released through its own guard, so a tap already released by RemoveTap is
        // not stopped twice.
        foreach (var tap in Snapshot())
        {
            StopTap(tap);
        }

        lock (_gate)
        {
            _taps.Clear();
        }
    }

    public void Dispose()
    {
        StopRecording();

        try
        {
            // A timeout returns without throwing, so disposal continues after at most one second.
            _mixLoop?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Meeting audio mix loop did not stop cleanly.");
        }

        _mix?.Dispose();
        _mix = null;
    }

    private void OpenPlaybackDevices()
    {
        List<(string Id, string Name)> devices;
        try
        {
            // If enumeration fails no taps are added and the constructor throws.
            devices = ListRenderDevices();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Playback devices could not be listed.");
            Description = "meeting playback";
            return;
        }

        var names = new List<string>();

        foreach (var (id, name) in devices)
        {
            try
            {
                // Each device is reopened by ID with its own enumerator, so a device that fails to
                // open skips only that device.
                using var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDevice(id);
                var capture = new WasapiLoopbackCapture(device);
                var tap = new PlaybackTap(capture, name, capture.WaveFormat.SampleRate);

                // Transcode on the capture thread so queued audio never retains the
                // COM loopback buffer produced by Windows.
                capture.DataAvailable += (_, args) => OnDeviceData(tap, args);
                capture.RecordingStopped += (_, args) => OnDeviceStopped(tap, args);

                _taps.Add(tap);
                names.Add(name);
                _logger.LogInformation("Meeting playback includes {Device} at {SampleRate} Hz.", name, capture.WaveFormat.SampleRate);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Playback device {Device} could not be opened.", name);
            }
        }

        // Set after all devices are tried, so it names only the devices that opened.
        Description = Describe(names);
    }

    private static List<(string Id, string Name)> ListRenderDevices()
    {
        var result = new List<(string Id, string Name)>();
        // Ordinal set of IDs; an endpoint reported twice is kept once, so its audio is not mixed
        // in twice.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using var enumerator = new MMDeviceEnumerator();

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // Each enumerated device is disposed here; only its ID and name leave the loop.
            using (device)
            {
                string? id = null;
                var name = "Playback";

                try
                {
                    id = device.ID;
                    if (!string.IsNullOrWhiteSpace(device.FriendlyName))
                    {
                        name = device.FriendlyName.Trim();
                    }
                }
                catch
                {
                    // An endpoint whose properties cannot be read is skipped rather than failing
                    // the whole listing.
                    continue;
                }

                if (string.IsNullOrWhiteSpace(id) || !seen.Add(id))
                {
                    continue;
                }

                result.Add((id, name));
            }
        }

        return result;
    }

    private void OnDeviceData(PlaybackTap tap, WaveInEventArgs args)
    {
        try
        {
            // Drops null or empty callbacks and anything arriving after StopRecording has begun,
            // since devices can still call back while being stopped.
            if (_stopRequested || args?.Buffer is null || args.BytesRecorded <= 0)
            {
                return;
            }

            var mono = WasapiSamples.ToMono(args.Buffer, args.BytesRecorded, tap.Capture.WaveFormat);
            if (mono.Length == 0)
            {
                return;
            }

            // The resampler may return no samples for a chunk; nothing is queued then.
            var mixRateSamples = tap.Resampler.Write(mono);
            if (mixRateSamples.Length == 0)
            {
                return;
            }

            lock (tap.Gate)
            {
                foreach (var sample in mixRateSamples)
                {
                    tap.Samples.Enqueue(sample);
                }

                // The queue is capped at MixRate samples, one second, dropping the oldest first;
                // if 1.2 s arrive while the mix loop takes nothing, the first 9,600 samples are
                // discarded, so a stalled loop adds at most a second of lag.
                while (tap.Samples.Count > MixRate)
                {
                    tap.Samples.Dequeue();
                }
            }
        }
        catch (Exception exception)
        {
            // A failure skips this chunk only and never reaches the capture thread.
            _logger.LogDebug(exception, "Audio from {Device} was skipped.", tap.Name);
        }
    }

    private void OnDeviceStopped(PlaybackTap tap, StoppedEventArgs args)
    {
        // Devices stopped by StopRecording also raise this event; those are ignored.
        if (_stopRequested)
        {
            return;
        }

        _logger.LogWarning(args?.Exception, "Playback device {Device} stopped.", tap.Name);
        RemoveTap(tap);

        // RecordingStopped is raised only when no device remains, so losing one of several devices
        // is just logged.
        if (Snapshot().Length == 0)
        {
            RaiseStopped(args?.Exception);
        }
    }

    private async Task MixLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The period is 960 * 1000 / 48000 = 20 ms.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(FrameSamples * 1000.0 / MixRate));
            // Timer ticks arrive late or coalesce under Windows timer resolution, so every frame the
            // clock says is due is mixed before the next tick is awaited; one frame per tick would
            // let the device queues fill and drop audio.
            var clock = Stopwatch.StartNew();
            long frames = 0;
            // The due frame count is elapsed seconds * 50, truncated: at 65 ms with one frame
            // mixed, 3.25 becomes 3, so two more frames are mixed before awaiting. Cancellation
            // while awaiting throws OperationCanceledException, which ends the loop.
            while (frames < (long)(clock.Elapsed.TotalSeconds * MixRate / FrameSamples)
                || await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                frames++;
                // A fresh zeroed frame every pass, so when no tap has samples the loop publishes
                // 20 ms of silence instead of skipping the frame.
                var mixed = new float[FrameSamples];
                foreach (var tap in Snapshot())
                {
                    // A tap with fewer than 960 queued samples returns what it has, so the rest of
                    // its share of the frame stays zero.
                    var samples = tap.Take(FrameSamples);
                    if (samples.Length > 0)
                    {
                        AudioMixer.ApplyLoudest(mixed, samples);
                    }
                }

                Publish(mixed);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Other exceptions end the loop and are reported as a stop only when StopRecording was
            // not the cause.
            _logger.LogWarning(exception, "Meeting audio mix stopped.");
            if (!_stopRequested)
            {
                RaiseStopped(exception);
            }
        }
    }

    private void Publish(float[] mixed)
    {
        var listener = DataAvailable;
        if (listener is null || _stopRequested)
        {
            return;
        }

        try
        {
            // Each frame becomes 960 * 4 = 3,840 bytes of floats, matching the IEEE-float mono
            // WaveFormat.
            var bytes = new byte[mixed.Length * sizeof(float)];
            Buffer.BlockCopy(mixed, 0, bytes, 0, bytes.Length);
            listener(this, new WaveInEventArgs(bytes, bytes.Length));
        }
        catch (Exception exception)
        {
            // A throwing listener costs only that frame; the mix loop keeps running.
            _logger.LogDebug(exception, "Meeting audio listener failed.");
        }
    }

    private void RaiseStopped(Exception? exception)
    {
        if (_stopRequested)
        {
            return;
        }

        try
        {
            // Handler exceptions are logged so they cannot escape into a device callback or the
            // mix loop.
            RecordingStopped?.Invoke(this, new StoppedEventArgs(exception));
        }
        catch (Exception stopException)
        {
            _logger.LogDebug(stopException, "Meeting audio stop listener failed.");
        }
    }

    private PlaybackTap[] Snapshot()
    {
        lock (_gate)
        {
            return _taps.ToArray();
        }
    }

    private void RemoveTap(PlaybackTap tap)
    {
        // Removed under _gate first so the mix loop stops reading it; the device is then released
        // outside the lock.
        lock (_gate)
        {
            _taps.Remove(tap);
        }

        StopTap(tap);
    }

    private void StopTap(PlaybackTap tap)
    {
        tap.Release(_logger);
    }

    private static string Describe(IReadOnlyList<string> names)
    {
        if (names.Count == 0)
        {
            return "meeting playback";
        }

        if (names.Count == 1)
        {
            return names[0];
        }

        if (names.Count <= 3)
        {
            return string.Join(", ", names);
        }

        // For five names A to E the result is "A, B, C and 2 more".
        return $"{string.Join(", ", names.Take(3))} and {names.Count - 3} more";
    }

    /// <summary>
    /// One playback device: its capture, a resampler to MixRate and a queue of 48 kHz mono samples,
    /// written by the capture thread and read by the mix loop, both under Gate.
    /// </summary>
    private sealed class PlaybackTap
    {
        private int _stopped;

        public PlaybackTap(WasapiLoopbackCapture capture, string name, int sampleRate)
        {
            Capture = capture;
            Name = name;
            // Math.Max keeps the source rate at least 1 when the device reports 0.
            Resampler = new StreamingFloatResampler(Math.Max(1, sampleRate), MixRate);
        }

        public WasapiLoopbackCapture Capture { get; }
        public string Name { get; }
        public StreamingFloatResampler Resampler { get; }
        public Queue<float> Samples { get; } = [];
        public object Gate { get; } = new();

        public void Release(ILogger logger)
        {
            // Only the first call stops and disposes the capture, since both RemoveTap and
            // StopRecording can reach the same tap.
            if (Interlocked.Exchange(ref _stopped, 1) != 0)
            {
                return;
            }

            try
            {
                // Stop and dispose are tried separately, so a failed stop still disposes the
                // capture.
                Capture.StopRecording();
            }
            catch (Exception exception)
            {
                logger.LogDebug(exception, "Stopping playback device {Device} failed.", Name);
            }

            try
            {
                Capture.Dispose();
            }
            catch (Exception exception)
            {
                logger.LogDebug(exception, "Disposing playback device {Device} failed.", Name);
            }
        }

        public float[] Take(int count)
        {
            lock (Gate)
            {
                // Returns at most count samples in arrival order, or an empty array when nothing
                // is queued.
                var available = Math.Min(count, Samples.Count);
                if (available == 0)
                {
                    return [];
                }

                var result = new float[available];
                for (var index = 0; index < available; index++)
                {
                    result[index] = Samples.Dequeue();
                }

                return result;
            }
        }
    }
}
