namespace InterviewPractice.Core.Models;

public sealed class AnswerRequest
{
    public required string Question { get; init; }
    public string? ResumeText { get; init; }
    public string? JobDescription { get; init; }
    public string? TargetRole { get; init; }
    public string? Company { get; init; }
    public string? AiInstructions { get; init; }
    public AnswerStyle AnswerStyle { get; init; }
    public AnswerSource Source { get; init; }

    /// <summary>
    /// Extra instruction that overrides a previous answer format for this request only,
    /// for example an in-session change to short answers.
    /// </summary>
    public string? ExtraInstruction { get; init; }

    /// <summary>
    /// Model to use for this request. Empty uses the model configured in settings.
    /// </summary>
    public string? ModelName { get; init; }
    /// <summary>
    /// The transcript so far as plain lines, with no speakers, for searching.
    /// </summary>
    public IReadOnlyList<string> RecentSegments { get; init; } = [];

    /// <summary>
    /// The discussion so far, with the interviewer's words labelled. RecentSegments holds
    /// the same transcript as one flat list, which is right for searching it but loses
    /// who said what. Empty except in discussion mode.
    /// </summary>
    public IReadOnlyList<string> DiscussionTranscript { get; init; } = [];

    /// <summary>
    /// How this session's earlier answers changed an intent, newest first. Lets a later
    /// request know that this is a retry of something generic, not a fresh unrelated
    /// question. Empty unless refinement is turned on.
    /// </summary>
    public IReadOnlyList<string> PriorExchanges { get; init; } = [];

    /// <summary>
    /// Rolling summary of the conversation so far. Empty when there is none.
    /// </summary>
    public string? Summary { get; init; } = "";

    /// <summary>
    /// Raw text read out of the resume and job posting. Empty when no documents are
    /// selected or none yielded anything.
    /// </summary>
    public IReadOnlyList<string> DocumentExcerpts { get; init; } = [];

    /// <summary>
    /// The language the user chose for this session — what the answer is written in,
    /// not what the interviewer said. Defaults to English.
    /// </summary>
    public string ResponseLanguage { get; init; } = "English";
}
