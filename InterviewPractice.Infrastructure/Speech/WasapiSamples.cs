using NAudio.Wave;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>Turns a captured buffer into mono floats in -1..1, averaging the channels.</summary>
public static class WasapiSamples
{
    /// <summary>KSDATAFORMAT_SUBTYPE_IEEE_FLOAT, the sub-format WASAPI reports for float audio.</summary>
    private static readonly Guid FloatSubFormat = new("00000003-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// 32-bit float and 16-bit PCM are read; any other layout gives no samples. A trailing partial
    /// frame is ignored.
    /// </summary>
    public static float[] ToMono(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        var channels = Math.Max(1, format.Channels);
        var isFloat = format.BitsPerSample == 32 && (format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible extensible && extensible.SubFormat == FloatSubFormat));
        var isPcm16 = format.BitsPerSample == 16;
        if (!isFloat && !isPcm16) return [];

        var bytesPerSample = format.BitsPerSample / 8;
        var frames = Math.Min(bytesRecorded, buffer.Length) / (bytesPerSample * channels);
        var mono = new float[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var offset = (frame * channels + channel) * bytesPerSample;
                sum += isFloat ? BitConverter.ToSingle(buffer, offset) : BitConverter.ToInt16(buffer, offset) / 32768f;
            }

            mono[frame] = Math.Clamp(sum / channels, -1f, 1f);
        }

        return mono;
    }
}
