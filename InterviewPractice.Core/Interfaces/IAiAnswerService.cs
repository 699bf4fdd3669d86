using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

/// <summary>
/// Turns an answer request into an AnswerResult, from text or from a screenshot.
/// </summary>
public interface IAiAnswerService
{
    Task<AnswerResult> GenerateAsync(AnswerRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Same as GenerateAsync but calls onPartial(question, partialAnswer) as text streams in.
    /// </summary>
    Task<AnswerResult> GenerateAsync(AnswerRequest request, Action<string, string> onPartial, CancellationToken cancellationToken);

    /// <summary>
    /// The image goes along with the same request context used for text answers.
    /// </summary>
    Task<AnswerResult> AnalyzeScreenshotAsync(
        AnswerRequest request,
        ScreenshotImage image,
        CancellationToken cancellationToken);
}
