namespace InterviewPractice.Core.Models;

/// <summary>
/// Use the Success and Failed factories so that Succeeded and the fields agree.
/// </summary>
public sealed class AnswerResult
{
    public string Question { get; init; } = "";
    public string Answer { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>False when the model call failed; Question holds the context used and Answer stays empty.</summary>
    public bool Succeeded { get; init; }

    /// <summary>Human-readable reason when Succeeded is false.</summary>
    public string? FailureMessage { get; init; }

    public static AnswerResult Success(string question, string answer)
        => new() { Succeeded = true, Question = question, Answer = answer };

    /// <summary>
    /// Question can still carry the context used, which helps when showing the error.
    /// </summary>
    public static AnswerResult Failed(string message, string question = "")
        => new() { Succeeded = false, Question = question, FailureMessage = message };
}
