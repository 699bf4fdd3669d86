using InterviewPractice.Core.Exceptions;
using InterviewPractice.Infrastructure.Configuration;
using Whisper.net;
using Whisper.net.Ggml;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// The local Whisper model, shared by every transcription in the process: the model file is
/// fetched once into the app's data folder, then loaded once and used by one caller at a time.
/// </summary>
public static class WhisperModelHost
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static WhisperFactory? _factory;
    private static WhisperProcessor? _processor;

    public static async Task EnsureAsync(AppPaths paths, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_processor is not null) return;
            var path = paths.WhisperModelPath;
            if (!File.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var partial = path + ".download";
                    await using (var model = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(GgmlType.BaseEn, cancellationToken: cancellationToken).ConfigureAwait(false))
                    await using (var file = File.Create(partial))
                    {
                        await model.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
                    }

                    File.Move(partial, path, overwrite: true);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    throw new InterviewPracticeException("The speech model could not be downloaded. Check the internet connection and try again.", exception);
                }
            }

            _factory = WhisperFactory.FromPath(path);
            _processor = _factory.CreateBuilder().WithLanguage("en").Build();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Transcribes 16 kHz mono samples; EnsureAsync must have run first.</summary>
    public static async Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var processor = _processor ?? throw new InvalidOperationException("The speech model is not loaded.");
            var text = new System.Text.StringBuilder();
            await foreach (var segment in processor.ProcessAsync(samples, cancellationToken).ConfigureAwait(false))
            {
                text.Append(segment.Text);
            }

            return text.ToString().Trim();
        }
        finally
        {
            Gate.Release();
        }
    }
}
