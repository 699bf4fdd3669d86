/*
 * Defines the enumerations for practice sessions: answer styles, session modes, interview
 * categories, sort orders for session lists, and the source an answer came from (manual, automatic
 * or screenshot).
 */
namespace InterviewPractice.Core.Models;

public enum AnswerStyle
{
    Concise,
    Detailed,
    Technical,
    Conversational,
    ExampleDriven
}

public enum SessionMode
{
    MockInterview,
    QuestionPractice,
    Discussion
}

public enum InterviewCategory
{
    CoreTechnical,
    Frontend,
    Backend,
    DataAndStorage,
    AiAndMachineLearning,
    CloudAndDevOps,
    SystemDesign,
    Behavioral,
    ProjectBased
}

public enum SessionSort
{
    Status,
    Newest,
    Oldest,
    TitleAscending,
    TitleDescending
}

public enum AnswerSource
{
    Manual,
    Automatic,
    Screenshot
}
