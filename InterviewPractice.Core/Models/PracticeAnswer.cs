/*
 * A worked answer to a practice question, with an explanation, key points and follow-up questions.
 */
namespace InterviewPractice.Core.Models;

public sealed class PracticeAnswer
{
    public string Answer { get; set; } = "";
    public string Explanation { get; set; } = "";
    public List<string> KeyPoints { get; set; } = [];
    public List<string> FollowUpQuestions { get; set; } = [];
}
