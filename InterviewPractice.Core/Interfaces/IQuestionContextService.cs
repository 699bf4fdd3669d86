/*
 * Holds question context fed by final text segments, exposing the current question, a summary,
 * recent segments and an unanswered flag.
 */
namespace InterviewPractice.Core.Interfaces;

public interface IQuestionContextService
{
    string CurrentQuestion { get; }
    bool HasUnansweredQuestion { get; }
    string Summary { get; }
    IReadOnlyList<string> RecentSegments { get; }

    void AddFinalSegment(string text);
    void MarkAnswered();
}
