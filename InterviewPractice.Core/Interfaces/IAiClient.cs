namespace InterviewPractice.Core.Interfaces;

/// <summary>
/// Low-level model calls shared by the answer services; each returns the model's raw text.
/// </summary>
public interface IAiClient
{
    /// <summary>
    /// Returns the model's reply as a string; the caller parses the JSON.
    /// </summary>
    Task<string> CompleteJsonAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken);

    /// <summary>
    /// Streams text deltas as they arrive. Calls <paramref name="onDelta"/> for each chunk.
    /// Returns the full accumulated text at the end.
    /// </summary>
    Task<string> StreamTextAsync(string systemPrompt, string userPrompt, Action<string> onDelta, CancellationToken cancellationToken);

    /// <summary>
    /// The image is passed as PNG bytes, not as a file path.
    /// </summary>
    Task<string> CompleteWithImageAsync(
        string systemPrompt,
        string userPrompt,
        ReadOnlyMemory<byte> png,
        CancellationToken cancellationToken);

    /// <summary>
    /// Completes only when a request to the configured service succeeds.
    /// </summary>
    Task TestConnectionAsync(CancellationToken cancellationToken);
}
