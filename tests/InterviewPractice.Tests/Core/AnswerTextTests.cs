using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Tests.Core;

public sealed class AnswerTextTests
{
    /// <summary>
    /// The cases are plain JSON, fenced JSON, JSON cut off inside an escaped quote, bold labels,
    /// labels in reverse order and plain text. An empty or array question gives the fallback.
    /// </summary>
    [Theory]
    [InlineData("{\"question\":\"What is DI?\",\"answer\":\"A pattern.\"}", "What is DI?", "A pattern.")]
    [InlineData("```json\n{\"question\":\"Q?\",\"answer\":\"Line\\nTwo\"}\n```", "Q?", "Line\nTwo")]
    [InlineData("Sure: {\"question\":\"What is DI?\",\"answer\":\"It injects \\\"deps", "What is DI?", "It injects \"deps")]
    [InlineData("**Question:** Why tests?\n**Answer:** They catch faults.", "Why tests?", "They catch faults.")]
    [InlineData("## Answer - first\nQuestion: asked later", "asked later", "first")]
    [InlineData("Just a plain answer.", "fallback", "Just a plain answer.")]
    [InlineData("{\"question\":\"\",\"answer\":\"Only answer\"}", "fallback", "Only answer")]
    [InlineData("{\"question\":[\"What is REST?\",\"How is it unlike SOAP?\"],\"answer\":\"REST is stateless.\"}", "fallback", "REST is stateless.")]
    public void AnswerResponseParser_reads_json_cut_json_labels_and_plain_text(string reply, string question, string answer)
    {
        Assert.Equal((question, answer), AnswerResponseParser.Parse(reply, "fallback"));
    }

    [Fact]
    public void AnswerResponseParser_gives_the_fallback_for_an_empty_reply()
    {
        // The fallback question is trimmed and the answer is empty.
        Assert.Equal(("q", ""), AnswerResponseParser.Parse("  ", " q "));
    }

    [Fact]
    public void AnswerFormatter_splits_fenced_code_with_language_and_marks_spans()
    {
        // CRLF line ends are accepted, indentation inside code is kept, and a fence with no
        // language gives null.
        var blocks = AnswerFormatter.Parse("Intro **bold**\r\n```csharp\n    var x = 1;\n```\nOutro\n```\nplain code here\n```");
        Assert.Equal(
            [
                new AnswerBlock(AnswerBlockKind.Prose, "Intro **bold**", null),
                new AnswerBlock(AnswerBlockKind.Code, "    var x = 1;", "csharp"),
                new AnswerBlock(AnswerBlockKind.Prose, "Outro", null),
                new AnswerBlock(AnswerBlockKind.Code, "plain code here", null)
            ],
            blocks);

        Assert.Equal(
            [
                new AnswerSpan("Use ", AnswerSpanKind.Text),
                new AnswerSpan("var", AnswerSpanKind.Code),
                new AnswerSpan(" and ", AnswerSpanKind.Text),
                new AnswerSpan("this", AnswerSpanKind.Important),
                new AnswerSpan(" now", AnswerSpanKind.Text)
            ],
            AnswerFormatter.Spans("Use `var` and **this** now"));
        // An unclosed marker stays literal text.
        Assert.Equal([new AnswerSpan("a ", AnswerSpanKind.Text), new AnswerSpan("**open", AnswerSpanKind.Text)], AnswerFormatter.Spans("a **open"));
        Assert.Equal([new AnswerSpan("``x`", AnswerSpanKind.Text)], AnswerFormatter.Spans("``x`"));
        // A blank input gives no blocks at all.
        Assert.Empty(AnswerFormatter.Parse(" "));
    }

    [Fact]
    public void AnswerPromptBuilder_refuses_blank_instructions_and_prefers_the_discussion()
    {
        // Blank instructions throw, and set instructions are trimmed and placed first.
        Assert.Throws<InterviewPracticeException>(() => AnswerPromptBuilder.BuildSystemPrompt(new AnswerRequest { Question = "q", AiInstructions = " " }));
        Assert.StartsWith("Be brief.", AnswerPromptBuilder.BuildSystemPrompt(new AnswerRequest { Question = "q", AiInstructions = " Be brief. " }));

        var recent = Enumerable.Range(1, 10).Select(i => $"line {i}").ToArray();
        var withDiscussion = AnswerPromptBuilder.BuildUserPrompt(new AnswerRequest
        {
            Question = "What is DI?",
            RecentSegments = recent,
            DiscussionTranscript = ["Interviewer: What is DI?"],
            Summary = "summary text"
        });
        // A discussion transcript replaces both the recent lines and the summary.
        Assert.Contains("Discussion transcript:", withDiscussion);
        Assert.DoesNotContain("Recent transcript:", withDiscussion);
        Assert.DoesNotContain("summary text", withDiscussion);

        var withoutDiscussion = AnswerPromptBuilder.BuildUserPrompt(new AnswerRequest { Question = "What is DI?", RecentSegments = recent, Summary = "summary text" });
        Assert.Contains("Discussion summary:\nsummary text", withoutDiscussion.ReplaceLineEndings("\n"));
        Assert.EndsWith(string.Join("\n", recent.TakeLast(AnswerPromptBuilder.MaxRecentSegments)), withoutDiscussion.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("line 2\n", withoutDiscussion.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void PromptComposer_refuses_a_missing_system_prompt_and_cuts_the_resume()
    {
        // Default settings carry no system prompt, so building throws.
        Assert.Throws<InterviewPracticeException>(() => PromptComposer.BuildSystemPrompt(new PromptSettings(), null));

        var prompt = PromptComposer.BuildSystemPrompt(
            new PromptSettings { SystemPrompt = "Coach me.", YearsOfExperience = 0, TargetRole = "Engineer" },
            new string('r', PromptComposer.MaxResumeCharacters + 50));
        // The resume is cut to MaxResumeCharacters and comes last.
        Assert.EndsWith("Candidate resume:" + Environment.NewLine + new string('r', PromptComposer.MaxResumeCharacters), prompt);
        // Zero years of experience leaves out the experience section.
        Assert.DoesNotContain("Experience", prompt);
        Assert.Contains("Target role:" + Environment.NewLine + "Engineer", prompt);
        // " ab cd " is trimmed to "ab cd", cut to 3 characters as "ab ", then trimmed again to
        // "ab".
        Assert.Equal("ab", PromptComposer.Truncate(" ab cd ", 3));
    }

    [Fact]
    public void ResumeTextCleaner_collapses_spacing_and_blank_lines()
    {
        // Runs of spaces and tabs become one space, lines are trimmed, and blank lines are
        // dropped.
        Assert.Equal("John Doe\nEngineer · C#", ResumeTextCleaner.Clean("  John \t Doe  \r\n\r\n\r\n   Engineer · C#\n"));
        Assert.Equal("Skills: C# SQL\nGo", ResumeTextCleaner.Clean("Skills:\tC#\tSQL\n\tGo"));
        Assert.Equal("", ResumeTextCleaner.Clean(null));
    }
}
