/*
 * Names the kinds of answer blocks (prose, code) and of inline spans (text, important, code).
 */
namespace InterviewPractice.Core.Services;

public enum AnswerBlockKind
{
    Prose,
    Code
}

public enum AnswerSpanKind
{
    Text,
    Important,
    Code
}
