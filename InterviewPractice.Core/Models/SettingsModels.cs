/*
 * Lists the AI provider choices and the possible outcomes of an update check.
 */
namespace InterviewPractice.Core.Models;

public enum AiProvider
{
    Anthropic,
    Groq,
    OpenAiCompatible
}

public enum UpdateStatus
{
    NotConfigured,
    UpToDate,
    UpdateAvailable,
    CheckFailed
}
