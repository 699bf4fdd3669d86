namespace InterviewPractice.Core.Services;

using System;
using System.Collections.Generic;

/// <summary>Streaming linear resampler and PCM16 encoder for desktop capture callbacks.</summary>
public sealed class StreamingPcmEncoder {
    private readonly List<float> _pending = new();
    private readonly double _step;
    private double _position;

    public StreamingPcmEncoder(int sourceRate) {
        if (sourceRate <= 0) throw new ArgumentOutOfRangeException(nameof(sourceRate));
        // The output rate is fixed at 16 kHz; 44100 Hz input gives a step of about 2.756.
        _step = sourceRate / 16000d;
    }

    /// <summary>Encodes all output samples made available by this buffer.</summary>
    public byte[] Write(ReadOnlySpan<float> mono) {
        foreach (var sample in mono) _pending.Add(sample);
        return Drain(flush: false);
    }

    /// <summary>Encodes and releases the final held sample at the capture boundary.</summary>
    public byte[] Flush() => Drain(flush: true);

    private byte[] Drain(bool flush) {
        var output = new List<byte>();
        while (true) {
            var left = (int)_position;
            if (left >= _pending.Count) break;
            var right = left + 1;
            if (right >= _pending.Count) {
                // The last sample is held back until more audio arrives, unless this is a flush.
                if (!flush) break;
                Append(output, _pending[left]);
                // After the final sample is emitted, the position moves past the end so the loop
                // ends.
                _position = _pending.Count;
                break;
            }

            var fraction = _position - left;
            var sample = _pending[left] + (_pending[right] - _pending[left]) * (float)fraction;
            Append(output, sample);
            _position += _step;
        }

        // Flush resets all state, so the next Write starts a new stream at position zero.
        if (flush) {
            _pending.Clear();
            _position = 0;
        } else {
            // Retain the frame at the current position. The next callback restores
            // the exact interpolation pair, including across segment boundaries.
            var consumed = (int)_position;
            if (consumed >= _pending.Count) {
                _pending.Clear();
                _position = 0;
            } else if (consumed > 0) {
                _pending.RemoveRange(0, consumed);
                _position -= consumed;
            }
        }
        return output.ToArray();
    }

    private static void Append(List<byte> output, float sample) {
        // Scales to 16-bit range with rounding; 1.0 becomes 32767 and -1.0 becomes -32767, so
        // -32768 is never produced.
        var value = (short)Math.Round(Math.Clamp(sample, -1f, 1f) * short.MaxValue);
        // Writes the low byte first, which gives little-endian PCM16.
        output.Add((byte)(value & 0xff));
        output.Add((byte)((value >> 8) & 0xff));
    }
}
