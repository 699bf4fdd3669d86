/*
 * Builds the system and user prompt texts that ask a language model to answer an interview
 * question for the candidate. BuildSystemPrompt and BuildUserPrompt serve spoken or typed
 * questions. BuildScreenshotSystemPrompt and BuildScreenshotPrompt serve screenshots, and
 * BuildScreenshotPrompt reuses BuildUserPrompt under a fixed question. Every request field is
 * trimmed and cut to a character cap through Trim so the prompt stays bounded, and blank fields
 * are left out. When a discussion transcript is present, it replaces the summary and
 * recent-segment sections. Both system prompts ask for JSON with "question" and "answer" fields,
 * the shape AnswerResponseParser reads.
 */
using System.Text;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Core.Services;

/// <summary>
/// Builds prompts for spoken interview answers.
/// </summary>
public static class AnswerPromptBuilder
{
    /// <summary>
    /// Only the last this many non-blank recent segments are sent, each cut to
    /// MaxSegmentCharacters, and only when there is no discussion transcript.
    /// </summary>
    public const int MaxRecentSegments = 8;

    public const int MaxSegmentCharacters = 500;

    /// <summary>Cap for very long meetings so prompts stay bounded.</summary>
    public const int MaxDiscussionLines = 100;

    /// <summary>
    /// This is the per-line cap for discussion lines and also for supporting document excerpts.
    /// </summary>
    public const int MaxDiscussionLineCharacters = 2000;

    public static string BuildSystemPrompt(AnswerRequest request)
    {
        // A null value becomes empty, so missing and whitespace-only instructions both throw.
        // There is no built-in default prompt.
        var instructions = request.AiInstructions?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(instructions))
        {
            throw new InterviewPracticeException("Add a system prompt in session AI instructions before generating an answer.");
        }

        var builder = new StringBuilder(instructions);
        builder.AppendLine();
        builder.AppendLine();
        // The style goes in through its string form, followed by the optional language line and
        // the fixed JSON reply instructions.
        builder.Append("Answer style: ").Append(request.AnswerStyle);
        if (!string.IsNullOrWhiteSpace(request.ResponseLanguage))
        {
            builder.AppendLine();
            builder.Append("Response language: ").Append(request.ResponseLanguage.Trim());
        }
        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("From the discussion, identify the interviewer's question (including multi-part or follow-up context).");
        builder.AppendLine("Reply with JSON only, using exactly this shape:");
        builder.AppendLine("{\"question\":\"the interviewer's question you are answering\",\"answer\":\"your answer for the candidate\"}");
        builder.AppendLine("Put the spoken answer only in the \"answer\" field. You may use double asterisks for important words and fenced code blocks for code.");
        builder.Append("Do not put the answer inside the \"question\" field, and do not invent a question that was not asked.");
        return builder.ToString();
    }

    public static string BuildUserPrompt(AnswerRequest request)
    {
        var builder = new StringBuilder();
        // Blank lines are removed before the cap is applied, so the last 100 non-blank lines are
        // kept. For example, from 150 lines of which 20 are blank, the oldest 30 non-blank lines
        // are dropped.
        var discussion = request.DiscussionTranscript
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .TakeLast(MaxDiscussionLines)
            .ToList();

        if (discussion.Count > 0)
        {
            builder.AppendLine("Discussion transcript:");
            builder.AppendLine("This is the conversation captured up to the moment the candidate requested an answer. Read the full discussion, identify the interviewer's question (including multi-part or follow-up context), and answer that question using the overall discussion—not only the last line.");
            // Each line is trimmed and cut to 2000 characters, and the lines stay in their
            // original order.
            foreach (var line in discussion) builder.AppendLine(Trim(line, MaxDiscussionLineCharacters));
            builder.AppendLine();
        }

        // Question and job description are capped at 4000 characters and resume at 14000. The
        // other fields use Append's default of 1000.
        Append(builder, "Question", request.Question, 4000);
        Append(builder, "Role", request.TargetRole);
        Append(builder, "Company", request.Company);
        // The summary is sent only when there is no discussion transcript, so it stands in for
        // one.
        if (discussion.Count == 0) Append(builder, "Discussion summary", request.Summary);
        Append(builder, "Job description", request.JobDescription, 4000);
        Append(builder, "Resume", request.ResumeText, 14000);
        Append(builder, "Extra instruction", request.ExtraInstruction);

        // Only the last three non-blank prior exchanges are kept, each cut to 1600 characters.
        var prior = request.PriorExchanges.Where(text => !string.IsNullOrWhiteSpace(text)).TakeLast(3).ToList();
        if (prior.Count > 0)
        {
            builder.AppendLine("Earlier questions and answers:");
            foreach (var line in prior) builder.AppendLine(Trim(line, 1600));
        }

        // This uses Take, not TakeLast, so the first four non-blank document excerpts are kept.
        var documents = request.DocumentExcerpts.Where(text => !string.IsNullOrWhiteSpace(text)).Take(4).ToList();
        if (documents.Count > 0)
        {
            builder.AppendLine("Supporting documents:");
            foreach (var line in documents) builder.AppendLine(Trim(line, MaxDiscussionLineCharacters));
        }

        // Recent segments are an alternative to the discussion transcript and are skipped whenever
        // a transcript exists.
        if (discussion.Count == 0)
        {
            var recent = request.RecentSegments.Where(text => !string.IsNullOrWhiteSpace(text)).TakeLast(MaxRecentSegments).ToList();
            if (recent.Count > 0)
            {
                builder.AppendLine("Recent transcript:");
                foreach (var line in recent) builder.AppendLine(Trim(line, MaxSegmentCharacters));
            }
        }
        // TrimEnd removes the newline left by the final AppendLine. A request with every field
        // blank gives "".
        return builder.ToString().TrimEnd();
    }

    public static string BuildScreenshotPrompt(AnswerRequest request)
    {
        var builder = new StringBuilder();
        builder.AppendLine("The question to answer is visible in the attached screenshot. It may be in a notepad, a meeting chat, a whiteboard, a coding pad, or an editor.");
        builder.AppendLine("The question may use any programming language, framework, tool, cloud platform, or domain. Do not assume a default stack.");

        // Spoken context is added unless it is blank or, after trimming, exactly the placeholder
        // sentence compared here.
        if (!string.IsNullOrWhiteSpace(request.Question) && request.Question.Trim() != "Read the question in the screenshot.")
        {
            builder.AppendLine("Related spoken context (use only if it matches what is visible): " + Trim(request.Question, 1000));
        }

        // The nested request copies every field except Question, which is fixed. The same
        // transcript, summary and recent-segment switching therefore applies as on the text path.
        builder.Append(BuildUserPrompt(new AnswerRequest
        {
            Question = "What is shown in the attached screenshot?",
            RecentSegments = request.RecentSegments,
            DiscussionTranscript = request.DiscussionTranscript,
            Summary = request.Summary,
            ResumeText = request.ResumeText,
            JobDescription = request.JobDescription,
            TargetRole = request.TargetRole,
            Company = request.Company,
            DocumentExcerpts = request.DocumentExcerpts,
            AiInstructions = request.AiInstructions,
            ResponseLanguage = request.ResponseLanguage,
            AnswerStyle = request.AnswerStyle,
            Source = request.Source,
            ExtraInstruction = request.ExtraInstruction,
            PriorExchanges = request.PriorExchanges,
            ModelName = request.ModelName
        }));

        // The format instructions follow the context sections, and the final TrimEnd drops the
        // trailing newline.
        builder.AppendLine();
        builder.AppendLine("Infer language and technology only from what is visible in the screenshot plus the role, job description, resume, and documents below.");
        builder.AppendLine("If the screenshot shows code, answer in that same language. If it names a framework or tool, use that stack. If none is specified, choose a common fit for the target role and say what you chose.");
        builder.AppendLine("If the screenshot changes or continues an earlier question, revise that answer. If it is a new problem, answer only what is visible.");
        builder.AppendLine("When a coding or implementation question is visible, put a short code example in the answer using a fenced code block with the language name.");
        builder.AppendLine("Reply with JSON only, using this shape:");
        builder.AppendLine("{\"extracted\": true, \"question\": \"the visible question\", \"answer\": \"the answer\"}");
        builder.AppendLine("If the question cannot be read, reply with {\"extracted\": false, \"question\": \"\", \"answer\": \"\"}.");
        builder.AppendLine("Do not guess at text that is not visible.");
        return builder.ToString().TrimEnd();
    }

    public static string BuildScreenshotSystemPrompt(AnswerRequest request)
    {
        // A blank response language defaults to English here, whereas BuildSystemPrompt leaves the
        // language line out entirely.
        var language = string.IsNullOrWhiteSpace(request.ResponseLanguage) ? "English" : request.ResponseLanguage.Trim();
        // Any AnswerStyle value not listed falls to the last arm, the short lead-with-the-answer
        // wording.
        var style = request.AnswerStyle switch
        {
            AnswerStyle.Detailed => "Give a fuller explanation after the direct answer.",
            AnswerStyle.Technical => "Use precise technical language, tradeoffs, and correct terminology.",
            AnswerStyle.Conversational => "Write the way a candidate would speak the answer aloud.",
            AnswerStyle.ExampleDriven => "Lead with the answer, then one concrete example only when the resume or documents support it.",
            _ => "Lead with the answer in a few sentences. Add detail only when it is needed."
        };

        var builder = new StringBuilder();
        builder.Append("You read an interview question from a screenshot and answer it out loud for the candidate. ");
        builder.AppendLine(style);
        builder.Append("Write the spoken answer in ").Append(language).AppendLine(".");
        builder.AppendLine("Support any programming language, framework, library, database, cloud service, DevOps tool, AI/ML stack, or domain. Never assume a default technology stack such as .NET, Java, or Python unless the screenshot or session context clearly uses it.");
        builder.AppendLine("Infer the stack only from: (1) text and code visible in the screenshot, (2) the target role, (3) the job description, (4) the resume and supporting documents, and (5) earlier questions and answers when this is a follow-up.");
        builder.AppendLine("If the question is about the candidate's experience or projects, answer in the first person using only facts from the resume and documents. Do not invent employers, projects, metrics, or skills.");
        builder.AppendLine("If the question is technical, explain it accurately for the language and tools implied by the screenshot and context. When the resume shows related work, connect the explanation to that work.");
        builder.AppendLine("When code is required, write it in the language shown or implied. Label fenced code blocks with the correct language name.");
        builder.AppendLine("Reply with JSON only, using exactly this shape: {\"extracted\": true, \"question\": \"the visible question\", \"answer\": \"the answer\"}.");
        builder.AppendLine("Put the full answer text in the \"answer\" field as plain text. You may use double asterisks for the few most important words and fenced code blocks for code samples. Do not use headings or lists outside the JSON.");
        builder.AppendLine("If the question cannot be read, reply with {\"extracted\": false, \"question\": \"\", \"answer\": \"\"}.");
        builder.Append("Do not guess at text that is not visible.");
        return builder.ToString();
    }

    /// <summary>
    /// Writes "label:" on one line and the trimmed, capped value on the next. A blank value writes
    /// nothing, not even the label.
    /// </summary>
    private static void Append(StringBuilder builder, string label, string value, int max = 1000)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        builder.Append(label).AppendLine(":");
        builder.AppendLine(Trim(value, max));
    }

    /// <summary>
    /// Trims whitespace first and then cuts to max characters without adding any marker. A
    /// 1200-character value with max 1000 keeps its first 1000.
    /// </summary>
    private static string Trim(string value, int max)
    {
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
