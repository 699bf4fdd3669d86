/*
 * Converts mono audio to the 16 kHz rate by linear interpolation between neighbouring samples, and
 * measures loudness as root-mean-square.
 */
namespace InterviewPractice.Core.Services;

public static class AudioResampler
{
    public const int WhisperSampleRate = 16_000;

    public static float[] ToMono16K(IReadOnlyList<float> monoSource, int sourceRate)
    {
        if (monoSource.Count == 0) return [];
        if (sourceRate <= 0) throw new ArgumentOutOfRangeException(nameof(sourceRate));
        if (sourceRate == WhisperSampleRate) return monoSource.ToArray();

        // The long multiply avoids overflow. For example, 48000 samples at 48 kHz give 16000
        // outputs, and a ratio of 3 reads input positions 0, 3, 6 and so on.
        var outputCount = (int)(monoSource.Count * (long)WhisperSampleRate / sourceRate);
        if (outputCount <= 0) return [];

        var output = new float[outputCount];
        double ratio = sourceRate / (double)WhisperSampleRate;
        var lastInput = monoSource.Count - 1;
        for (var i = 0; i < outputCount; i++)
        {
            double position = i * ratio;
            var left = (int)position;
            double fraction = position - left;
            // Both indices are clamped to the last input so the final output never reads past the
            // end.
            var right = Math.Min(left + 1, lastInput);
            left = Math.Min(left, lastInput);
            output[i] = (float)(monoSource[left] + ((monoSource[right] - monoSource[left]) * fraction));
        }
        return output;
    }

    public static float RootMeanSquare(ReadOnlySpan<float> samples)
    {
        // Empty input returns 0 instead of dividing by zero.
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (var sample in samples) sum += sample * sample;
        return (float)Math.Sqrt(sum / samples.Length);
    }
}
