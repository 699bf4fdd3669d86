namespace InterviewPractice.Core.Services;

/// <summary>
/// Combines independent mono streams without averaging or exceeding the contributing peaks.
/// </summary>
public static class AudioMixer
{
    /// <summary>
    /// For each sample, keeps whichever stream has the larger magnitude, so the mix never goes past
    /// either input's peak. Extra samples beyond the shorter length are left untouched.
    /// </summary>
    public static void ApplyLoudest(float[] target, ReadOnlySpan<float> source)
    {
        ArgumentNullException.ThrowIfNull(target);

        var count = Math.Min(target.Length, source.Length);
        for (var index = 0; index < count; index++)
        {
            if (Math.Abs(source[index]) > Math.Abs(target[index])) target[index] = source[index];
        }
    }
}
