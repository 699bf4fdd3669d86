/*
 * Distinguishes two audio sources: the microphone and loopback.
 */
namespace InterviewPractice.Core.Models;

public enum AudioSourceKind
{
    Microphone,
    Loopback
}
