// Stand-in for the AI providers: Anthropic's /v1/messages and OpenAI-compatible /chat/completions,
// with and without streaming. The reply is one JSON object computed from the request's own text,
// carrying every field the app's parsers read (answer, coach question, feedback, study answer).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace InterviewPractice.StandIn;

public static partial class AiStandIn
{
    public static void Map(WebApplication app, IConfigurationSection settings)
    {
        app.MapPost("/v1/messages", async (HttpContext context) =>
        {
            // Only x-api-key is checked here, while the real Anthropic Messages API also requires
            // an anthropic-version header and rejects a request without one.
            if (context.Request.Headers["x-api-key"].ToString() != settings["Keys:assistant"])
                return Error(401, "invalid x-api-key");
            var body = (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();
            var system = Text(body["system"]);
            var (user, imageBytes) = UserContent(body["messages"]!.AsArray().Last()!["content"]);
            var reply = Reply(system, user, imageBytes);
            if (body["stream"]?.GetValue<bool>() != true)
                return Results.Json(new { type = "message", role = "assistant", content = new[] { new { type = "text", text = reply } } });
            // The stream sends only content_block_delta events and a closing message_stop as bare
            // data lines. The real stream also sends message_start, content_block_start,
            // content_block_stop and message_delta, each after an event: line.
            return Stream(context, reply, chunk => JsonSerializer.Serialize(new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = chunk } }),
                "{\"type\":\"message_stop\"}");
        });

        app.MapPost("{**prefix}", async (HttpContext context, string? prefix) =>
        {
            if (prefix is null || !prefix.EndsWith("chat/completions", StringComparison.Ordinal)) return Results.NotFound();
            var key = context.Request.Headers.Authorization.ToString();
            if (key != "Bearer " + settings["Keys:assistant"] && key != "Bearer " + settings["Keys:groq"])
                return Error(401, "Invalid API Key");
            var body = (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();
            var messages = body["messages"]!.AsArray();
            var system = string.Join("\n", messages.Where(message => (string?)message!["role"] == "system").Select(message => Text(message!["content"])));
            var (user, imageBytes) = UserContent(messages.Last(message => (string?)message!["role"] == "user")!["content"]);
            var reply = Reply(system, user, imageBytes);
            if (body["stream"]?.GetValue<bool>() != true)
                return Results.Json(new { choices = new[] { new { index = 0, message = new { role = "assistant", content = reply } } } });
            return Stream(context, reply, chunk => JsonSerializer.Serialize(new { choices = new[] { new { index = 0, delta = new { content = chunk } } } }), "[DONE]");
        });
    }

    /// <summary>The reply fields, each built from the prompt the app sent.</summary>
    public static string Reply(string system, string user, int imageBytes)
    {
        var asked = Section(user, "Practice question") ?? Section(user, "Question");
        var question = imageBytes > 0 ? $"The question shown in the {imageBytes}-byte screenshot"
            : asked ?? $"Question {Lines(Section(user, "Prior questions")) + 1}: how do you use {Section(user, "Technologies") ?? Section(user, "Category") ?? "your skills"} as a {Section(user, "Target role") ?? "candidate"}?";
        var candidate = Section(user, "Candidate answer") ?? "";
        var words = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        var answer = $"A stand-in answer to \"{question}\", written from a {system.Length}-character system prompt.";
        var followUp = $"What would you add to \"{question}\"?";
        return JsonSerializer.Serialize(new
        {
            extracted = true,
            question,
            answer,
            difficulty = question.Length > 80 ? "hard" : "medium",
            whatItTests = Section(user, "Category") ?? "general knowledge",
            score = Math.Clamp(candidate.Length / 20, candidate.Length == 0 ? 0 : 1, 10),
            summary = $"Your answer had {words} words.",
            strengths = new[] { words > 0 ? "You answered the question." : "You kept it short." },
            improvements = new[] { "Add a concrete example." },
            improvedAnswer = answer,
            followUp,
            explanation = $"Built from {user.Length} characters of prompt.",
            keyPoints = question.Split(' ').Where(word => word.Length > 4).Take(3).ToArray(),
            followUpQuestions = new[] { followUp },
            ok = true
        });
    }

    /// <summary>The lines under "Label:" up to the next label line.</summary>
    private static string? Section(string text, string label)
    {
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        var start = Array.FindIndex(lines, line => line.Trim() == label + ":");
        if (start < 0) return null;
        var body = lines.Skip(start + 1).TakeWhile(line => !LabelLine().IsMatch(line)).ToArray();
        var value = string.Join("\n", body).Trim();
        return value.Length == 0 ? null : value;
    }

    private static int Lines(string? text) => text?.Split('\n').Length ?? 0;

    [GeneratedRegex(@"^[A-Z][A-Za-z ()]*:$")]
    private static partial Regex LabelLine();

    private static string Text(JsonNode? node) => node switch
    {
        JsonValue value => value.GetValue<string>(),
        JsonArray parts => string.Join("\n", parts.Select(part => (string?)part?["text"]).Where(text => text is not null)),
        _ => ""
    };

    private static (string Text, int ImageBytes) UserContent(JsonNode? content)
    {
        var images = 0;
        if (content is JsonArray parts)
            foreach (var part in parts)
            {
                var data = (string?)part?["source"]?["data"] ?? ((string?)part?["image_url"]?["url"])?.Split(',').Last();
                if (data is not null) images += Convert.FromBase64String(data).Length;
            }

        return (Text(content), images);
    }

    private static IResult Stream(HttpContext context, string reply, Func<string, string> eventFor, string last)
        => Results.Stream(async output =>
        {
            var writer = new StreamWriter(output, new UTF8Encoding(false)) { NewLine = "\n" };
            for (var index = 0; index < reply.Length; index += 16)
            {
                await writer.WriteLineAsync("data: " + eventFor(reply.Substring(index, Math.Min(16, reply.Length - index))));
                await writer.WriteLineAsync();
                await writer.FlushAsync();
            }

            await writer.WriteLineAsync("data: " + last);
            await writer.WriteLineAsync();
            await writer.FlushAsync();
        }, "text/event-stream");

    private static IResult Error(int status, string message)
        => Results.Json(new { type = "error", error = new { type = "authentication_error", message } }, statusCode: status);
}
