/*
 * Immutable shape of one parsed server message; the shared Ignore instance carries a kind that
 * falls to HandleMessage's default case.
 */
namespace InterviewPractice.Infrastructure.Speech;

public sealed record DeepgramServerMessage(
    string Kind,
    string? Transcript,
    bool IsFinal,
    double? Confidence,
    string? Error)
{
    public static DeepgramServerMessage Ignore { get; } = new("Ignore", null, false, null, null);
}
