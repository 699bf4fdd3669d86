namespace InterviewPractice.Core.Exceptions;

/// <summary>
/// Error with a message safe to show directly in the user interface.
/// </summary>
public sealed class InterviewPracticeException : Exception
{
    /// <summary>
    /// Message is shown to the user as is, so it must not carry internal detail.
    /// </summary>
    public InterviewPracticeException(string message) : base(message)
    {
    }

    /// <summary>
    /// The inner exception keeps the technical cause while the message stays user-facing.
    /// </summary>
    public InterviewPracticeException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
