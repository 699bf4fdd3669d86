/*
 * Builds a user prompt for each of three coaching steps by starting with that step's instructions
 * and adding labelled request fields. It sends that prompt, along with a system prompt composed
 * from the practice prompt and resume text, through the client's JSON completion, then parses the
 * reply into a typed result. Each public method checks its instructions before building anything,
 * so a missing setting throws InterviewPracticeException without calling the model. All calls go
 * through CompleteAsync, which turns unexpected failures into one user-facing exception. The class
 * holds no state beyond the injected client and logger.
 */
using System.Text;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.AI;

/// <summary>
/// Runs the three structured coaching steps - question, feedback and study
/// answer. Each step sends the prompt-editor system prompt plus the step's
/// instructions and parses a typed result from the JSON reply.
/// </summary>
public sealed class InterviewCoach : IInterviewCoach
{
    /// <summary>
    /// Passed to PromptComposer.Truncate as the limit for question text in both the feedback and
    /// study steps, while the candidate answer gets the larger AnswerLimit.
    /// </summary>
    private const int FeedbackFieldLimit = 2000;
    private const int AnswerLimit = 8000;
    /// <summary>
    /// At most 12 prior questions are listed, each truncated to 300 characters, which bounds how
    /// much the history can grow the question prompt.
    /// </summary>
    private const int MaxPriorQuestions = 12;
    private const int PriorQuestionLimit = 300;

    private readonly IAiClient _aiClient;
    private readonly ILogger<InterviewCoach> _logger;

    public InterviewCoach(IAiClient aiClient, ILogger<InterviewCoach> logger)
    {
        _aiClient = aiClient;
        _logger = logger;
    }

    public async Task<GeneratedQuestion> CreateQuestionAsync(CoachRequest request, CancellationToken cancellationToken)
    {
        RequireInstructions(request.Prompt.QuestionInstructions, "question instructions");
        var category = CategoryCatalog.Get(request.Category);
        var builder = new StringBuilder();
        builder.AppendLine(request.Prompt.QuestionInstructions.Trim());
        builder.AppendLine();
        Append(builder, "Category", category.Name);
        Append(builder, "Target role", request.Prompt.TargetRole);
        Append(builder, "Technologies", request.Prompt.Technologies);
        // A value of zero or less becomes null, so Append leaves out the "Experience (years)"
        // label entirely.
        Append(builder, "Experience (years)",
            request.Prompt.YearsOfExperience > 0 ? request.Prompt.YearsOfExperience.ToString() : null);
        AppendPriorQuestions(builder, request.PriorQuestions);

        // TrimEnd drops the trailing newline from the last AppendLine, and the step name given
        // here appears in the failure log.
        var text = await CompleteAsync(request, builder.ToString().TrimEnd(), "question", cancellationToken)
            .ConfigureAwait(false);
        return AiResponseParser.ParseQuestion(text);
    }

    public async Task<AnswerFeedback> EvaluateAsync(
        CoachRequest request,
        string question,
        string answer,
        CancellationToken cancellationToken)
    {
        RequireInstructions(request.Prompt.FeedbackInstructions, "feedback instructions");
        var builder = new StringBuilder();
        builder.AppendLine(request.Prompt.FeedbackInstructions.Trim());
        builder.AppendLine();
        Append(builder, "Target role", request.Prompt.TargetRole);
        // Passing alreadyTrimmed sends the truncated value as is, without Append's own Trim.
        Append(builder, "Question", PromptComposer.Truncate(question, FeedbackFieldLimit), alreadyTrimmed: true);
        Append(builder, "Candidate answer", PromptComposer.Truncate(answer, AnswerLimit), alreadyTrimmed: true);

        var text = await CompleteAsync(request, builder.ToString().TrimEnd(), "feedback", cancellationToken)
            .ConfigureAwait(false);
        return AiResponseParser.ParseFeedback(text);
    }

    public async Task<PracticeAnswer> StudyAnswerAsync(
        CoachRequest request,
        string question,
        CancellationToken cancellationToken)
    {
        RequireInstructions(request.Prompt.StudyInstructions, "study instructions");
        var category = CategoryCatalog.Get(request.Category);
        var builder = new StringBuilder();
        builder.AppendLine(request.Prompt.StudyInstructions.Trim());
        builder.AppendLine();
        Append(builder, "Category", category.Name);
        Append(builder, "Target role", request.Prompt.TargetRole);
        Append(builder, "Practice question", PromptComposer.Truncate(question, FeedbackFieldLimit), alreadyTrimmed: true);

        var text = await CompleteAsync(request, builder.ToString().TrimEnd(), "study-answer", cancellationToken)
            .ConfigureAwait(false);
        return AiResponseParser.ParseStudyAnswer(text);
    }

    private async Task<string> CompleteAsync(
        CoachRequest request,
        string userPrompt,
        string operation,
        CancellationToken cancellationToken)
    {
        try
        {
            // The system prompt is built inside the try block, so a failure while composing it is
            // logged and wrapped like a failed model call.
            var system = PromptComposer.BuildSystemPrompt(request.Prompt, request.ResumeText);
            return await _aiClient.CompleteJsonAsync(system, userPrompt, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged, so callers can tell an abandoned step apart from
            // a failed one.
            throw;
        }
        catch (InterviewPracticeException)
        {
            // These exceptions already carry a message meant for the user, such as an error
            // reported by the service, so they are not replaced with the generic one.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Interview coach operation {Operation} failed.", operation);
            throw new InterviewPracticeException("The AI coach could not complete that practice step.", exception);
        }
    }

    private static void AppendPriorQuestions(StringBuilder builder, IReadOnlyList<string> priorQuestions)
    {
        // Blank entries are removed before TakeLast, so they never use up one of the 12 slots. For
        // example, with 15 non-blank questions, only the 4th through 15th in list order are kept.
        var questions = priorQuestions
            .Where(question => !string.IsNullOrWhiteSpace(question))
            .Select(question => question.Trim())
            .TakeLast(MaxPriorQuestions)
            .ToArray();
        if (questions.Length == 0) return;

        builder.AppendLine("Prior questions:");
        foreach (var question in questions)
            builder.AppendLine("- " + PromptComposer.Truncate(question, PriorQuestionLimit));
    }

    private static void Append(StringBuilder builder, string label, string? value, bool alreadyTrimmed = false)
    {
        // A blank value leaves out the label as well, so the prompt never contains a heading with
        // nothing under it.
        if (string.IsNullOrWhiteSpace(value)) return;
        builder.Append(label);
        builder.AppendLine(":");
        builder.AppendLine(alreadyTrimmed ? value : value.Trim());
    }

    private static void RequireInstructions(string? value, string fieldName)
    {
        // With fieldName "feedback instructions", the message reads "Set feedback instructions on
        // the Practice Prompt page before starting practice."
        if (string.IsNullOrWhiteSpace(value))
            throw new InterviewPracticeException(
                "Set " + fieldName + " on the Practice Prompt page before starting practice.");
    }
}
