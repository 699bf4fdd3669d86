/*
 * Chooses which audio inputs to start and, optionally, which microphone.
 */
namespace InterviewPractice.Core.Models;

public sealed class AudioStartRequest
{
    public bool UseMicrophone { get; init; }
    public bool UseLoopback { get; init; }
    public string? MicrophoneId { get; init; }
}
