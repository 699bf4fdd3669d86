using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace InterviewPractice.Infrastructure.Speech;

/// <summary>
/// Hands speech from the capture thread to the one transcription loop, in the order it was
/// queued; a partial holds the utterance so far, a final the whole utterance.
/// </summary>
public sealed class LiveUtteranceQueue
{
    private readonly Channel<(float[] Speech, bool Final)> _items =
        Channel.CreateUnbounded<(float[] Speech, bool Final)>(new UnboundedChannelOptions { SingleReader = true });

    public void QueuePartial(float[] speech) => _items.Writer.TryWrite((speech, false));

    public void QueueFinal(float[] speech) => _items.Writer.TryWrite((speech, true));

    /// <summary>Ends the reading loop once what is already queued has been read.</summary>
    public void Complete() => _items.Writer.TryComplete();

    public async IAsyncEnumerable<(float[] Speech, bool Final)> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var item in _items.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return item;
        }
    }
}
