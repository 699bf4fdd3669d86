/*
 * From one coach request, generates a question, evaluates an answer to a given question, or
 * produces a study answer for a question; every call is cancellable.
 */
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Interfaces;

public interface IInterviewCoach
{
    Task<GeneratedQuestion> CreateQuestionAsync(CoachRequest request, CancellationToken cancellationToken);
    Task<AnswerFeedback> EvaluateAsync(CoachRequest request, string question, string answer, CancellationToken cancellationToken);
    Task<PracticeAnswer> StudyAnswerAsync(CoachRequest request, string question, CancellationToken cancellationToken = default);
}
