namespace InterviewPractice.Infrastructure.Speech;

/// <summary>Where the streaming transcribers connect; read from the "Deepgram" settings section.</summary>
public sealed class DeepgramOptions
{
    public const string SectionName = "Deepgram";
    public const string DefaultListenUrl = "wss://api.deepgram.com/v1/listen";

    public string ListenUrl { get; set; } = DefaultListenUrl;
}
