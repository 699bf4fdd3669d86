using System.Diagnostics;
using System.Text;
using System.Text.Json;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure.AI;

/// <summary>
/// Answers interview questions by composing prompts from interview context and calling
/// a configured model, then reading the question and answer out of its reply.
/// </summary>
public sealed class AiAnswerService : IAiAnswerService
{
    private const string AnswerFailedMessage = "The answer could not be generated. Try again.";
    private const string UnreadableQuestionMessage =
        "The question could not be read. Capture a clearer image of the question.";
    private const string ScreenshotPlaceholderQuestion = "Read the question in the screenshot.";

    private readonly IAiClient _client;
    private readonly IAiSettingsStore _settings;
    private readonly IAiModelCatalog _models;
    private readonly ILogger<AiAnswerService> _logger;

    public AiAnswerService(
        IAiClient client,
        IAiSettingsStore settings,
        IAiModelCatalog models,
        ILogger<AiAnswerService> logger)
    {
        _client = client;
        _settings = settings;
        _models = models;
        _logger = logger;
    }

    /// <summary>
    /// Delegates to the streaming overload with a no-op callback, so both entry points share one
    /// validation, model-override and error-mapping path.
    /// </summary>
    public Task<AnswerResult> GenerateAsync(AnswerRequest request, CancellationToken cancellationToken) =>
        GenerateAsync(request, static (_, _) => { }, cancellationToken);

    public async Task<AnswerResult> GenerateAsync(
        AnswerRequest request,
        Action<string, string> onPartial,
        CancellationToken cancellationToken)
    {
        // Missing input returns a failed result instead of throwing, and no model call is made.
        // The question is empty because nothing has been read yet.
        if (string.IsNullOrWhiteSpace(request.Question))
            return AnswerResult.Failed("No question is available yet.", "");
        if (string.IsNullOrWhiteSpace(request.AiInstructions))
            return AnswerResult.Failed(
                "Add a system prompt in session setup before generating an answer.",
                "");

        var stopwatch = Stopwatch.StartNew();
        // Declared outside the try, so the restore scope is disposed after every exit: success,
        // the failure return and the rethrown cancellation.
        using var _ = OverrideModel(request.ModelName);
        try
        {
            // Each delta is appended and the accumulated text is parsed again, so the
            // caller always renders a complete answer body - never a raw JSON fragment.
            // Until the answer field has arrived the parser gives back the whole reply, so that
            // partial is not handed on.
            var buffer = new StringBuilder();
            var text = await _client.StreamTextAsync(
                AnswerPromptBuilder.BuildSystemPrompt(request),
                AnswerPromptBuilder.BuildUserPrompt(request),
                delta =>
                {
                    if (string.IsNullOrEmpty(delta)) return;
                    buffer.Append(delta);
                    // The whole buffer is re-parsed on each delta, so a reply that arrives in n
                    // deltas is parsed n times before the final parse below.
                    var partial = buffer.ToString();
                    var (partialQuestion, partialAnswer) = AnswerResponseParser.Parse(partial, request.Question);
                    if (partialAnswer == StripCodeFences(partial)) return;
                    onPartial(partialQuestion, partialAnswer);
                },
                cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();
            // The final parse uses the text returned by the client, not the callback buffer. A
            // whitespace-only answer is reported as a failure but keeps the parsed question.
            var (question, answer) = AnswerResponseParser.Parse(text, request.Question);
            if (string.IsNullOrWhiteSpace(answer))
            {
                _logger.LogWarning(
                    "Answer generation finished in {ElapsedMs} ms with status {Status}.",
                    stopwatch.ElapsedMilliseconds,
                    "empty");
                return AnswerResult.Failed(AnswerFailedMessage, question);
            }

            _logger.LogInformation(
                "Answer generation finished in {ElapsedMs} ms with status {Status}.",
                stopwatch.ElapsedMilliseconds,
                "ok");
            return AnswerResult.Success(question, answer);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            _logger.LogWarning(
                exception,
                "Answer generation finished in {ElapsedMs} ms with status {Status}.",
                stopwatch.ElapsedMilliseconds,
                "failed");
            // The caller's question is kept on failure so it can still be shown beside the
            // message.
            return AnswerResult.Failed(Describe(exception), request.Question);
        }
    }

    /// <summary>
    /// Sends the captured image together with the screenshot prompts to the model,
    /// using the session's model, and reads the question and answer out of its reply.
    /// </summary>
    public async Task<AnswerResult> AnalyzeScreenshotAsync(
        AnswerRequest request,
        ScreenshotImage image,
        CancellationToken cancellationToken)
    {
        // An empty image fails at once, with no model call and no settings override.
        if (image.Png.Length == 0)
            return AnswerResult.Failed(UnreadableQuestionMessage, "");

        var stopwatch = Stopwatch.StartNew();
        using var _ = OverrideModel(request.ModelName);
        try
        {
            var text = await _client.CompleteWithImageAsync(
                AnswerPromptBuilder.BuildScreenshotSystemPrompt(request),
                AnswerPromptBuilder.BuildScreenshotPrompt(request),
                image.Png,
                cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();
            var result = ReadScreenshotResult(text, request.Question);
            _logger.LogInformation(
                "Screenshot analysis finished in {ElapsedMs} ms with status {Status}.",
                stopwatch.ElapsedMilliseconds,
                result.Succeeded ? "ok" : "unreadable");
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            _logger.LogWarning(
                exception,
                "Screenshot analysis finished in {ElapsedMs} ms with status {Status}.",
                stopwatch.ElapsedMilliseconds,
                "failed");
            // Unlike GenerateAsync, a failure here reports an empty question, because nothing was
            // read from the image.
            return AnswerResult.Failed(Describe(exception), "");
        }
    }

    /// <summary>
    /// Reads a JSON object with "question" and "answer" from the reply. A reply that
    /// is not JSON is taken as the answer text itself.
    /// </summary>
    private static AnswerResult ReadScreenshotResult(string text, string fallbackQuestion)
    {
        // Fences are stripped before the emptiness check, so a reply that is only an opening and
        // closing fence counts as unreadable.
        var content = StripCodeFences(text).Trim();
        if (string.IsNullOrWhiteSpace(content))
            return AnswerResult.Failed(UnreadableQuestionMessage, fallbackQuestion);

        try
        {
            using var document = JsonDocument.Parse(ExtractJson(content));
            var root = document.RootElement;
            var question = root.TryGetProperty("question", out var questionElement)
                ? questionElement.GetString() ?? ""
                : "";
            var answer = root.TryGetProperty("answer", out var answerElement)
                ? answerElement.GetString() ?? ""
                : "";
            if (!string.IsNullOrWhiteSpace(question) && !string.IsNullOrWhiteSpace(answer))
                return AnswerResult.Success(question.Trim(), answer.Trim());
            // An answer without a question still succeeds, using the fallback question. A question
            // without an answer fails.
            if (!string.IsNullOrWhiteSpace(answer))
                return AnswerResult.Success(
                    string.IsNullOrWhiteSpace(question) ? FallbackQuestion(fallbackQuestion) : question.Trim(),
                    answer.Trim());
            return AnswerResult.Failed(UnreadableQuestionMessage, FallbackQuestion(fallbackQuestion));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // A field that is not a string makes GetString throw InvalidOperationException.
            // ExtractJson returns text with no braces unchanged, so plain prose reaches this
            // branch and is used whole as the answer.
            return AnswerResult.Success(FallbackQuestion(fallbackQuestion), content.Trim());
        }
    }

    /// <summary>
    /// The screenshot placeholder is not a real question, so it is replaced by a generic label. The
    /// match is exact and case-sensitive after trimming.
    /// </summary>
    private static string FallbackQuestion(string fallback)
    {
        if (!string.IsNullOrWhiteSpace(fallback) && fallback.Trim() != ScreenshotPlaceholderQuestion)
            return fallback.Trim();
        return "Question from screenshot";
    }

    private static string StripCodeFences(string text)
    {
        var value = text.Trim();
        // Only a leading fence is recognised. Its whole first line, including any language tag, is
        // dropped, so "```json\n{...}\n```" becomes "{...}".
        if (value.StartsWith("```", StringComparison.Ordinal))
        {
            var lineEnd = value.IndexOf('\n');
            if (lineEnd >= 0) value = value[(lineEnd + 1)..];
            if (value.EndsWith("```", StringComparison.Ordinal)) value = value[..^3];
        }

        return value.Trim();
    }

    private static string ExtractJson(string text)
    {
        // Keeps the span from the first "{" to the last "}", so "Here it is: {\"answer\":\"x\"}
        // Done." becomes {"answer":"x"}.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start) return text;
        return text.Substring(start, end + 1 - start);
    }

    /// <summary>
    /// Only InterviewPracticeException messages reach the user. Any other exception's text is
    /// replaced by the generic failure message.
    /// </summary>
    private static string Describe(Exception exception) =>
        exception is InterviewPracticeException
            ? exception.Message
            : AnswerFailedMessage;

    /// <summary>
    /// Applies the session's chosen model for the length of an answer attempt.
    /// The selection lives in the session prompt, not in AI settings, so it is
    /// merged in transiently and the previous model/destination is restored.
    /// An empty scope means the selected model is already active.
    /// </summary>
    private IDisposable OverrideModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model)) return EmptyScope.Instance;

        // The override is written to the settings store for the length of the attempt, not kept in
        // memory. The restore reloads first, so other fields changed meanwhile survive and only
        // Model and BaseUrl are reverted.
        var settings = _settings.Load();
        var endpoint = _models.ForSession(settings.Model, settings.BaseUrl, model);
        // The model id is compared exactly, while the base URL is compared case-insensitively
        // after trimming the stored value.
        var modelAlreadyActive = string.Equals(settings.Model, endpoint.ModelId, StringComparison.Ordinal);
        var endpointAlreadyActive = string.Equals(
            settings.BaseUrl?.Trim(),
            endpoint.BaseUrl,
            StringComparison.OrdinalIgnoreCase);
        if (modelAlreadyActive && endpointAlreadyActive) return EmptyScope.Instance;

        var previousModel = settings.Model;
        // A null stored base URL is restored as an empty string.
        var previousUrl = settings.BaseUrl ?? "";
        settings.Model = endpoint.ModelId;
        settings.BaseUrl = endpoint.BaseUrl;
        _settings.Save(settings);
        return new RestoreScope(() =>
        {
            var current = _settings.Load();
            current.Model = previousModel;
            current.BaseUrl = previousUrl;
            _settings.Save(current);
        });
    }

    private sealed class RestoreScope : IDisposable
    {
        private readonly Action _restore;

        public RestoreScope(Action restore) => _restore = restore;

        public void Dispose() => _restore();
    }

    private sealed class EmptyScope : IDisposable
    {
        public static readonly EmptyScope Instance = new();

        public void Dispose()
        {
        }
    }
}
