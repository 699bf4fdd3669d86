using InterviewPractice.Core.Services;

namespace InterviewPractice.Tests.Core;

public sealed class AudioTests
{
    [Fact]
    public void AudioResampler_interpolates_to_16k()
    {
        // This is 1 s of ramp at 48 kHz. At a 3:1 ratio it gives 16 000 samples, with output[100]
        // taken from source[300].
        var source = Enumerable.Range(0, 48_000).Select(i => i / 48_000f).ToArray();
        var output = AudioResampler.ToMono16K(source, 48_000);
        Assert.Equal(16_000, output.Length);
        Assert.Equal(source[300], output[100]);
        // Upsampling 8 kHz by 2 puts 0.25 midway between 0 and 0.5, and the last sample holds at
        // 0.5.
        Assert.Equal([0f, 0.25f, 0.5f], AudioResampler.ToMono16K([0f, 0.5f], 8_000)[..3]);
        Assert.Equal(0.5f, AudioResampler.ToMono16K([0f, 0.5f], 8_000)[^1]);
        Assert.Throws<ArgumentOutOfRangeException>(() => AudioResampler.ToMono16K([1f], 0));
        Assert.Equal(0.5f, AudioResampler.RootMeanSquare([0.5f, -0.5f]));
        Assert.Equal(0f, AudioResampler.RootMeanSquare([]));
    }

    [Fact]
    public void StreamingFloatResampler_carries_the_position_across_writes_and_clamps()
    {
        var resampler = new StreamingFloatResampler(32_000, 16_000);
        // With a step of 2, the first write yields sample 0. The second write continues at stream
        // positions 2 and 4, giving 0.2 and 3, and 3 is clamped to 1.
        Assert.Equal([0f], resampler.Write([0f, 0.1f]));
        Assert.Equal([0.2f, 1f], resampler.Write([0.2f, 0.3f, 3f, 3f]));
        Assert.Equal([-1f], new StreamingFloatResampler(16_000, 16_000).Write([-2f, 0f]));
    }

    [Fact]
    public void StreamingPcmEncoder_holds_back_the_last_sample_until_flush()
    {
        var encoder = new StreamingPcmEncoder(16_000);
        // 0.5 rounds to 16384 (0x4000), little-endian.
        Assert.Equal(new byte[] { 0x00, 0x40 }, encoder.Write([0.5f, -0.5f]));
        // -0.5 becomes -16384 (0xC000) and is only released by Flush. A second Flush gives
        // nothing.
        Assert.Equal(new byte[] { 0x00, 0xC0 }, encoder.Flush());
        Assert.Empty(encoder.Flush());

        var full = new StreamingPcmEncoder(16_000);
        full.Write([1f, -1f]);
        // -1 becomes -32767 (0x8001), so the scale is 32767 and not 32768.
        Assert.Equal(new byte[] { 0x01, 0x80 }, full.Flush());

        var halving = new StreamingPcmEncoder(32_000);
        // Halving 3 samples gives 2 output samples, one from Write and one held for Flush.
        Assert.Equal(2, halving.Write([0f, 0f, 0f]).Length);
        Assert.Equal(2, halving.Flush().Length);
    }
}
