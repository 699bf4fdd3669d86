using System.Text.Json;
using System.Text.Json.Serialization;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Infrastructure.AI;

/// <summary>
/// Reads the coach's JSON replies. The object is taken from the first "{" to the last "}", so code
/// fences and words around it do not matter.
/// </summary>
public static class AiResponseParser
{
    private static readonly JsonSerializerOptions Options = new(JsonDefaults.Options)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public static GeneratedQuestion ParseQuestion(string text)
    {
        var question = Read<GeneratedQuestion>(text);
        if (string.IsNullOrWhiteSpace(question.Question)) throw Unusable();
        question.Question = question.Question.Trim();
        question.Difficulty = string.IsNullOrWhiteSpace(question.Difficulty) ? "medium" : question.Difficulty.Trim();
        question.WhatItTests = question.WhatItTests?.Trim() ?? "";
        return question;
    }

    public static AnswerFeedback ParseFeedback(string text)
    {
        var feedback = Read<AnswerFeedback>(text);
        if (string.IsNullOrWhiteSpace(feedback.Summary) && string.IsNullOrWhiteSpace(feedback.ImprovedAnswer)) throw Unusable();
        // Scores are out of 10 wherever they are shown.
        feedback.Score = Math.Clamp(feedback.Score, 0, 10);
        feedback.Summary ??= "";
        feedback.ImprovedAnswer ??= "";
        feedback.FollowUp ??= "";
        feedback.Strengths ??= [];
        feedback.Improvements ??= [];
        return feedback;
    }

    public static PracticeAnswer ParseStudyAnswer(string text)
    {
        var answer = Read<PracticeAnswer>(text);
        if (string.IsNullOrWhiteSpace(answer.Answer)) throw Unusable();
        answer.Explanation ??= "";
        answer.KeyPoints ??= [];
        answer.FollowUpQuestions ??= [];
        return answer;
    }

    private static T Read<T>(string? text) where T : class
    {
        var start = text?.IndexOf('{') ?? -1;
        var end = text?.LastIndexOf('}') ?? -1;
        if (start < 0 || end <= start) throw Unusable();
        try
        {
            return JsonSerializer.Deserialize<T>(text![start..(end + 1)], Options) ?? throw Unusable();
        }
        catch (JsonException exception)
        {
            throw new InterviewPracticeException(UnusableMessage, exception);
        }
    }

    private const string UnusableMessage = "The AI coach sent a reply the app could not read. Try again.";

    private static InterviewPracticeException Unusable() => new(UnusableMessage);
}
