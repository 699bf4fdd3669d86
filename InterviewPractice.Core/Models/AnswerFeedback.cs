/*
 * Mutable feedback on one answer: a score, a summary, strengths, improvements, a better version of
 * the answer and a follow-up.
 */
namespace InterviewPractice.Core.Models;

public sealed class AnswerFeedback
{
    public int Score { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Strengths { get; set; } = [];
    public List<string> Improvements { get; set; } = [];
    public string ImprovedAnswer { get; set; } = "";
    public string FollowUp { get; set; } = "";
}
