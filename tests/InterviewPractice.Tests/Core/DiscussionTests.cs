using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Tests.Core;

public sealed class DiscussionTests
{
    /// <summary>
    /// A fixed clock makes each line's age exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private static TranscriptSegment Line(int sequence, double secondsAgo, string speaker, string text)
        => new() { Sequence = sequence, CreatedAt = Now.AddSeconds(-secondsAgo), Speaker = speaker, Text = text };

    [Fact]
    public void Build_takes_unanswered_lines_and_widens_a_short_pause_to_the_lookback()
    {
        // The first unanswered line is only 5 s old, so the setup line before it is kept.
        var shortPause = DiscussionWindow.Build(
            [Line(3, 2, "Microphone", "Let me think"), Line(1, 30, "System", "We use queues."), Line(2, 5, "Interviewer", "Why?")],
            answeredSequence: 1, Now, partialText: " still talking ");
        // Lines come back in sequence order. System speaks as Interviewer and Microphone as
        // Candidate, and the partial text is trimmed and added last.
        Assert.Equal(["Interviewer: We use queues.", "Interviewer: Why?", "Candidate: Let me think", "still talking"], shortPause);

        var longPause = DiscussionWindow.Build(
            [Line(1, 35, "System", "Old"), Line(2, 25, "Guest", "New question?"), Line(3, 2, " ", "Reply")],
            answeredSequence: 1, Now);
        // The first unanswered line is 25 s old, so nothing before it is added. A blank speaker
        // becomes "Speaker".
        Assert.Equal(["Guest: New question?", "Speaker: Reply"], longPause);

        // Everything answered: only the last 40 seconds count.
        var answered = DiscussionWindow.Build([Line(1, 60, "System", "Too old"), Line(2, 10, "System", "Recent")], answeredSequence: 2, Now);
        Assert.Equal(["Interviewer: Recent"], answered);
    }

    [Fact]
    public void ResolveQuestion_prefers_typed_then_detected_then_discussion_questions()
    {
        string[] discussion = ["Interviewer: We talked about caching.", "Interviewer: How would you scale it?"];
        // Typed text is trimmed and wins, and a blank typed question falls through to the detected
        // one.
        Assert.Equal("typed", DiscussionWindow.ResolveQuestion(" typed ", "detected", discussion));
        Assert.Equal("detected", DiscussionWindow.ResolveQuestion(" ", " detected ", discussion));
        // With no typed or detected question, the last discussion line that reads as a question is
        // used.
        Assert.Equal("Interviewer: How would you scale it?", DiscussionWindow.ResolveQuestion(null, null, discussion));
        // When no line is a question, the whole discussion is joined by newlines.
        Assert.Equal("Interviewer: ok\nCandidate: fine", DiscussionWindow.ResolveQuestion(null, null, ["Interviewer: ok", "Candidate: fine"]));
        Assert.Equal("", DiscussionWindow.ResolveQuestion(null, null, []));
    }

    [Fact]
    public void QuestionDetector_needs_a_question_mark_or_starter_and_length()
    {
        // "ok?" is too short despite its question mark, while a starter word counts without one.
        Assert.False(QuestionDetector.IsQuestion("ok?"));
        Assert.True(QuestionDetector.IsQuestion("Tell me about yourself."));
        Assert.False(QuestionDetector.IsQuestion("whatever you like"));
        Assert.Equal(["What is a queue?", "Explain retries."], QuestionDetector.FindQuestions("Fine. What is a queue? Explain retries."));
        // FindQuestion gives the last question found.
        Assert.Equal("Explain retries.", QuestionDetector.FindQuestion("What is a queue? Explain retries."));
        Assert.Null(QuestionDetector.FindQuestion("Nothing to ask here."));
    }

    [Fact]
    public void QuestionContextService_keeps_a_split_question_together_until_answered()
    {
        var context = new QuestionContextService();
        context.AddFinalSegment("What is dependency injection?");
        // A non-question line in between does not break the question, and its parts are joined by
        // a space.
        context.AddFinalSegment("We use it a lot.");
        context.AddFinalSegment("And how does it help testing?");
        Assert.True(context.HasUnansweredQuestion);
        Assert.Equal("What is dependency injection? And how does it help testing?", context.CurrentQuestion);

        context.MarkAnswered();
        context.AddFinalSegment("Why did you pick Postgres?");
        Assert.Equal("Why did you pick Postgres?", context.CurrentQuestion);
        // Recent segments keep every final line, answered or not.
        Assert.Equal(4, context.RecentSegments.Count);
        Assert.EndsWith("Why did you pick Postgres?", context.Summary);

        // Older lines are dropped so the count stays at MaxRecentSegments.
        for (var i = 0; i < QuestionContextService.MaxRecentSegments + 5; i++) context.AddFinalSegment("line " + i);
        Assert.Equal(QuestionContextService.MaxRecentSegments, context.RecentSegments.Count);
    }
}
