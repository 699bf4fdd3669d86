/*
 * Resamples a stream of mono float chunks by linear interpolation. It keeps leftover input and the
 * fractional read position between Write calls, so chunk boundaries do not shift the output.
 */
namespace InterviewPractice.Core.Services;

using System;
using System.Collections.Generic;

/// <summary>Streaming float linear resampler for desktop gain staging before PCM conversion.</summary>
public sealed class StreamingFloatResampler {
    private readonly List<float> _pending = new();
    private readonly double _step;
    private double _position;

    public StreamingFloatResampler(int sourceRate, int targetRate) {
        if (sourceRate <= 0) throw new ArgumentOutOfRangeException(nameof(sourceRate));
        if (targetRate <= 0) throw new ArgumentOutOfRangeException(nameof(targetRate));
        // Input samples advanced per output sample: 48000 to 16000 gives 3.0, and 44100 to 16000
        // gives 2.75625.
        _step = (double)sourceRate / targetRate;
    }

    public float[] Write(ReadOnlySpan<float> mono) {
        foreach (var sample in mono) _pending.Add(sample);
        var output = new List<float>();
        while (true) {
            var left = (int)_position;
            // Each output sample needs a right neighbour, so the last input sample waits for the
            // next Write.
            if (left + 1 >= _pending.Count) break;
            var fraction = _position - left;
            var sample = _pending[left] + (_pending[left + 1] - _pending[left]) * (float)fraction;
            output.Add(Math.Clamp(sample, -1f, 1f));
            _position += _step;
        }
        // Whole samples behind the position are dropped and the position is rebased, leaving only
        // its fraction and the samples still needed.
        var consumed = (int)_position;
        if (consumed >= _pending.Count) {
            _pending.Clear();
            _position = 0;
        } else if (consumed > 0) {
            _pending.RemoveRange(0, consumed);
            _position -= consumed;
        }
        return output.ToArray();
    }
}
