/*
 * Text settings that shape prompts: role, experience, technologies, answer style, and separate
 * instruction blocks for the system, questions, feedback and study.
 */
namespace InterviewPractice.Core.Models;

public sealed class PromptSettings
{
    public string TargetRole { get; set; } = "";
    public int YearsOfExperience { get; set; }
    public string Technologies { get; set; } = "";
    public string AnswerStyle { get; set; } = "";
    public string ExtraInstructions { get; set; } = "";
    public string SystemPrompt { get; set; } = "";
    public string QuestionInstructions { get; set; } = "";
    public string FeedbackInstructions { get; set; } = "";
    public string StudyInstructions { get; set; } = "";

    /// <summary>
    /// Every string starts empty and experience is zero.
    /// </summary>
    public static PromptSettings CreateDefault() => new();
}
