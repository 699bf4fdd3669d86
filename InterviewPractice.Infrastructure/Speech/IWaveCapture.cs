using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// The part of a capture device the transcribers use, so a device, a mix of devices or generated
/// audio can feed the same pipeline.
/// </summary>
public interface IWaveCapture : IDisposable
{
    WaveFormat WaveFormat { get; }
    event EventHandler<WaveInEventArgs>? DataAvailable;
    event EventHandler<StoppedEventArgs>? RecordingStopped;
    void StartRecording();
    void StopRecording();
}

/// <summary>An NAudio WASAPI capture seen as an <see cref="IWaveCapture"/>.</summary>
public sealed class WasapiCaptureAdapter(WasapiCapture capture) : IWaveCapture
{
    public WaveFormat WaveFormat => capture.WaveFormat;

    public event EventHandler<WaveInEventArgs>? DataAvailable
    {
        add => capture.DataAvailable += value;
        remove => capture.DataAvailable -= value;
    }

    public event EventHandler<StoppedEventArgs>? RecordingStopped
    {
        add => capture.RecordingStopped += value;
        remove => capture.RecordingStopped -= value;
    }

    public void StartRecording() => capture.StartRecording();
    public void StopRecording() => capture.StopRecording();
    public void Dispose() => capture.Dispose();
}
