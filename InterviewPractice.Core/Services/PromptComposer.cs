using System.Text;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Services;

/// <summary>
/// Builds the session instruction for both realtime providers.
/// Keep this deterministic so prompt-shaping behaviour can be regression-tested.
/// </summary>
public static class PromptComposer
{
    /// <summary>Resume pasted by the user can be long; cap it so the realtime instruction stays within provider limits.</summary>
    public const int MaxResumeCharacters = 12_000;

    /// <summary>
    /// Builds the instruction from the prompt settings; resume text is truncated to
    /// <see cref="MaxResumeCharacters"/>.
    /// </summary>
    public static string BuildSystemPrompt(PromptSettings prompt, string? resumeText)
    {
        // A missing system prompt stops the session start instead of sending an empty instruction.
        if (string.IsNullOrWhiteSpace(prompt.SystemPrompt))
            throw new InterviewPracticeException("Set a system prompt on the Practice Prompt page before starting practice.");

        var instructions = new StringBuilder();
        instructions.AppendLine(prompt.SystemPrompt.Trim());
        if (!string.IsNullOrWhiteSpace(prompt.ExtraInstructions)) instructions.AppendLine().AppendLine(prompt.ExtraInstructions.Trim());
        instructions.AppendLine();
        Append(instructions, "Target role", prompt.TargetRole);
        // Zero or negative years are left out rather than written as a value.
        if (prompt.YearsOfExperience > 0) Append(instructions, "Experience (years)", prompt.YearsOfExperience.ToString());
        Append(instructions, "Technologies", prompt.Technologies);
        Append(instructions, "Answer style", prompt.AnswerStyle);
        if (!string.IsNullOrWhiteSpace(resumeText))
            Append(instructions, "Candidate resume", Truncate(resumeText, MaxResumeCharacters), alreadyTrimmed: true);
        return instructions.ToString().Trim();
    }

    public static string Truncate(string text, int maxCharacters)
    {
        var trimmed = text.Trim();
        // The cut can end mid-word; TrimEnd then drops any whitespace left at the cut point, so
        // the result may be shorter than maxCharacters.
        return trimmed.Length <= maxCharacters ? trimmed : trimmed[..maxCharacters].TrimEnd();
    }

    private static void Append(StringBuilder builder, string label, string? value, bool alreadyTrimmed = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        builder.Append(label).AppendLine(":");
        builder.AppendLine(alreadyTrimmed ? value : value.Trim());
    }
}
