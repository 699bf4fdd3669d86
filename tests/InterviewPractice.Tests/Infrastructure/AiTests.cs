/*
 * Drives the app's AI answer service, interview coach and reply parser against the HTTP server in
 * StandInFixture, which every test in the class shares. Create builds a fresh JSON settings store,
 * saves the chosen model and server URL, and registers one Anthropic and one Groq model on that
 * server. It wires AiClient with a key source whose assistant key can be set to a refused value.
 * The tests then check streamed answers, per-request model choice, screenshot questions,
 * refused-key messages, the coach's three calls and the parser's handling of loose replies.
 */
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Infrastructure.AI;
using InterviewPractice.Infrastructure.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace InterviewPractice.Tests.Infrastructure;

public sealed class AiTests(StandInFixture server) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// These model ids must match the ones the fixture's server answers for.
    /// </summary>
    private const string AnthropicModel = "stand-in-claude";
    private const string GroqModel = "stand-in-groq";

    /// <summary>The app's AI pieces over a settings file in a folder of their own.</summary>
    private (AiAnswerService Answers, InterviewCoach Coach, JsonAiSettingsStore Settings) Create(string model, string? assistantKey = StandInFixture.AssistantKey)
    {
        // Each call gets its own temp paths, so one test's saved settings cannot leak into another
        // test sharing the fixture.
        var settings = new JsonAiSettingsStore(StandInFixture.TempPaths(), NullLogger<JsonAiSettingsStore>.Instance);
        settings.Save(new AiConnectionSettings { Model = model, BaseUrl = server.Http.ToString(), TimeoutSeconds = 30, UseJsonResponseFormat = true });
        // The Groq option points at the "openai/v1" path under the same server, so one fixture
        // serves both provider routes.
        var catalog = AiModelCatalog.Create(
        [
            new AiModelOption("Stand-in Claude", AnthropicModel, AiProvider.Anthropic, server.Http.ToString()),
            new AiModelOption("Stand-in Groq", GroqModel, AiProvider.Groq, server.Http + "openai/v1")
        ]);
        // TestKeys receives the assistant key; passing "wrong" makes the Anthropic route refuse
        // while Groq still answers.
        var client = new AiClient(settings, catalog, new TestKeys(assistantKey), NullLogger<AiClient>.Instance);
        return (new AiAnswerService(client, settings, catalog, NullLogger<AiAnswerService>.Instance),
            new InterviewCoach(client, NullLogger<InterviewCoach>.Instance), settings);
    }

    /// <summary>
    /// The optional model sets AnswerRequest.ModelName, which overrides the saved model for that
    /// one request.
    /// </summary>
    private static AnswerRequest Request(string? model = null) => new()
    {
        Question = "What is dependency injection?",
        AiInstructions = "Answer as the candidate.",
        DiscussionTranscript = ["Interviewer: What is dependency injection?"],
        ModelName = model
    };

    [Theory]
    [InlineData(AnthropicModel)]
    [InlineData(GroqModel)]
    public async Task Answers_stream_in_and_end_with_the_parsed_question_and_answer(string model)
    {
        var partials = new List<string>();
        // The callback records every partial answer as it streams in.
        var result = await Create(model).Answers.GenerateAsync(Request(), (_, answer) => partials.Add(answer), CancellationToken.None);

        Assert.True(result.Succeeded, result.FailureMessage);
        Assert.Equal("What is dependency injection?", result.Question);
        Assert.StartsWith("A stand-in answer to \"What is dependency injection?\"", result.Answer);
        Assert.True(partials.Count > 1);
        // Partials are answer text pulled out of the streamed JSON, never the raw object, and the
        // last one equals the final parsed answer.
        Assert.DoesNotContain(partials, partial => partial.TrimStart().StartsWith('{'));
        Assert.Equal(result.Answer, partials[^1]);
    }

    [Fact]
    public async Task A_session_model_is_used_for_one_answer_and_the_settings_model_comes_back()
    {
        // The saved settings name Anthropic while the request below names Groq.
        var (answers, _, settings) = Create(AnthropicModel, assistantKey: "wrong");
        // The assistant key is wrong, so only the session's Groq model can answer.
        var result = await answers.GenerateAsync(Request(GroqModel), CancellationToken.None);
        Assert.True(result.Succeeded, result.FailureMessage);
        // After the one-off Groq answer the saved model is still Anthropic, so a request's model
        // is not written back to settings.
        Assert.Equal(AnthropicModel, settings.Load().Model);
    }

    [Fact]
    public async Task Screenshot_question_is_read_from_the_image()
    {
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5, 6 };
        // The expected question includes the image's byte count, which shows the image bytes
        // reached the server.
        var result = await Create(GroqModel).Answers.AnalyzeScreenshotAsync(Request(), new ScreenshotImage { Png = png }, CancellationToken.None);
        Assert.True(result.Succeeded, result.FailureMessage);
        Assert.Equal($"The question shown in the {png.Length}-byte screenshot", result.Question);

        // An empty image gives a failed result rather than an exception.
        Assert.False((await Create(GroqModel).Answers.AnalyzeScreenshotAsync(Request(), new ScreenshotImage { Png = [] }, CancellationToken.None)).Succeeded);
    }

    [Fact]
    public async Task A_refused_key_reaches_the_caller_as_the_failure_message()
    {
        var (answers, coach, _) = Create(AnthropicModel, assistantKey: "wrong");
        // A refused key does not throw from GenerateAsync. It returns a failure whose message
        // joins a fixed sentence with the server's own error text, and the question is still
        // filled from the request.
        var result = await answers.GenerateAsync(Request(), CancellationToken.None);
        Assert.False(result.Succeeded);
        Assert.Equal("The AI service rejected the API key. invalid x-api-key", result.FailureMessage);
        Assert.Equal("What is dependency injection?", result.Question);

        // The coach throws instead, with the same message text.
        var coachFailure = await Assert.ThrowsAsync<InterviewPracticeException>(() => coach.StudyAnswerAsync(Coach(), "Why?", CancellationToken.None));
        Assert.Equal(result.FailureMessage, coachFailure.Message);
    }

    /// <summary>
    /// PriorQuestions holds one earlier question, and the expected next question is numbered 2, one
    /// past it.
    /// </summary>
    private static CoachRequest Coach() => new()
    {
        Prompt = new PromptSettings
        {
            SystemPrompt = "You coach interviews.", TargetRole = "Engineer", Technologies = "C#",
            QuestionInstructions = "Ask one question.", FeedbackInstructions = "Score the answer.", StudyInstructions = "Write a model answer."
        },
        Category = InterviewCategory.Backend,
        PriorQuestions = ["Question 1: earlier?"]
    };

    [Fact]
    public async Task Coach_asks_scores_and_writes_study_answers()
    {
        var coach = Create(AnthropicModel).Coach;
        var question = await coach.CreateQuestionAsync(Coach(), CancellationToken.None);
        Assert.Equal("Question 2: how do you use C# as a Engineer?", question.Question);
        Assert.Equal(("medium", "Backend / APIs"), (question.Difficulty, question.WhatItTests));

        // One unbroken run of 100 letters counts as a single word.
        var feedback = await coach.EvaluateAsync(Coach(), question.Question, new string('a', 100), CancellationToken.None);
        Assert.Equal((5, "Your answer had 1 words."), (feedback.Score, feedback.Summary));
        Assert.NotEmpty(feedback.Improvements);

        var study = await coach.StudyAnswerAsync(Coach(), "What is a saga?", CancellationToken.None);
        Assert.StartsWith("A stand-in answer to \"What is a saga?\"", study.Answer);
        Assert.Single(study.FollowUpQuestions);

        // A prompt missing the coaching instructions is refused with a message naming what is
        // missing.
        var incomplete = await Assert.ThrowsAsync<InterviewPracticeException>(() => coach.CreateQuestionAsync(
            new CoachRequest { Prompt = new PromptSettings { SystemPrompt = "x" }, Category = InterviewCategory.Backend }, CancellationToken.None));
        Assert.Contains("question instructions", incomplete.Message);
    }

    [Fact]
    public void Reply_parser_reads_the_object_inside_fences_and_refuses_unusable_replies()
    {
        // The JSON object is found inside prose and a fenced block. The question is trimmed and a
        // null difficulty becomes "medium".
        var question = AiResponseParser.ParseQuestion("Here you go:\n```json\n{\"question\":\" Why? \",\"difficulty\":null}\n```");
        Assert.Equal(("Why?", "medium"), (question.Question, question.Difficulty));
        // A score given as the string "14" is read and capped at 10, and null key points become an
        // empty list.
        Assert.Equal(10, AiResponseParser.ParseFeedback("{\"score\":\"14\",\"summary\":\"ok\"}").Score);
        Assert.Empty(AiResponseParser.ParseStudyAnswer("{\"answer\":\"A\",\"keyPoints\":null}").KeyPoints);
        // A reply with no object, a feedback with only a score, and malformed JSON each throw
        // InterviewPracticeException.
        Assert.Throws<InterviewPracticeException>(() => AiResponseParser.ParseQuestion("no json here"));
        Assert.Throws<InterviewPracticeException>(() => AiResponseParser.ParseFeedback("{\"score\":3}"));
        Assert.Throws<InterviewPracticeException>(() => AiResponseParser.ParseStudyAnswer("{\"answer\": [}"));
    }
}
