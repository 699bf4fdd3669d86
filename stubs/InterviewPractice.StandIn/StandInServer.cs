// Stand-in for the app's web service (api/v1/wpf): sign-in, an unpaid plan with a free trial,
// provider keys, stored sessions and documents, and the update check. In memory, per user.
using System.Text.Json.Nodes;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;

namespace InterviewPractice.StandIn;

public static class StandInServer
{
    private const string UserKey = "standin.user";

    /// <summary>Builds the server; a test passes <paramref name="configure"/> to choose ports and certificate.</summary>
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddSingleton<StandInState>();
        configure?.Invoke(builder);
        var app = builder.Build();
        app.UseWebSockets();
        var state = app.Services.GetRequiredService<StandInState>();
        var settings = app.Configuration.GetSection("StandIn");

        var api = app.MapGroup("/api/v1/wpf");
        api.MapGet("updates/{productKey}", (string productKey) => new
        {
            latestVersion = settings["LatestVersion"],
            minimumRequiredVersion = settings["MinimumVersion"],
            downloadUrl = settings["DownloadUrl"],
            message = Version.Parse(settings["LatestVersion"]!) > Version.Parse(settings["MinimumVersion"]!) ? $"Version {settings["LatestVersion"]} of {productKey} is available." : ""
        });

        // Every other route refuses a client older than the minimum version.
        var versioned = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var sent = context.HttpContext.Request.Headers["X-Wpf-Version"].ToString();
            return Version.TryParse(sent, out var version) && version < Version.Parse(settings["MinimumVersion"]!)
                ? Message(StatusCodes.Status426UpgradeRequired, "This version of the app is no longer supported. Install the latest version.")
                : await next(context);
        });
        MapAuth(versioned.MapGroup("auth"), state);

        var signedIn = versioned.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            string? user;
            lock (state.Gate) user = state.UserForAccess(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null);
            if (user is null) return Message(StatusCodes.Status401Unauthorized, "Please sign in again.");
            context.HttpContext.Items[UserKey] = user;
            return await next(context);
        });
        MapAccount(signedIn, state, settings);
        MapInterviews(signedIn.MapGroup("interview-sessions"), state);
        MapLocal(signedIn.MapGroup("local"), state);

        AiStandIn.Map(app, settings);
        SpeechStandIn.Map(app, settings);
        return app;
    }

    public static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static UserData Data(HttpContext context, StandInState state) => state.User((string)context.Items[UserKey]!);

    private static void MapAuth(RouteGroupBuilder auth, StandInState state)
    {
        auth.MapPost("login", (LoginBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
                return Message(StatusCodes.Status401Unauthorized, "Enter the email and password of your account.");
            var email = body.Email.Trim();
            var user = StandInState.UserIdFor(email);
            lock (state.Gate) return Tokens(state, user, email);
        });
        auth.MapPost("refresh", (RefreshBody body) =>
        {
            lock (state.Gate)
                return state.Redeem(body.RefreshToken) is { } user ? Tokens(state, user, "") : Message(StatusCodes.Status401Unauthorized, "Please sign in again.");
        });
        auth.MapPost("logout", (HttpContext context, RefreshBody body) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            lock (state.Gate) state.Revoke(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null, body.RefreshToken);
            return Results.NoContent();
        });
    }

    private static IResult Tokens(StandInState state, string user, string email)
    {
        var (access, refresh) = state.IssueTokens(user);
        var name = email.Split('@')[0];
        return Results.Json(new { accessToken = access, refreshToken = refresh, user = new { id = user, email, name, role = "Account" } });
    }

    private static void MapAccount(RouteGroupBuilder signedIn, StandInState state, IConfigurationSection settings)
    {
        // Billing stand-in: no account has paid, so every account has the free trial only.
        signedIn.MapGet("me/entitlement", (HttpContext context) => { lock (state.Gate) return Entitlement(context, Data(context, state)); });
        signedIn.MapPost("me/entitlement/start-interview", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                var data = Data(context, state);
                data.TrialStartedAt ??= DateTimeOffset.UtcNow;
                return Entitlement(context, data);
            }
        });
        signedIn.MapPost("me/entitlement/usage", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                var ends = Data(context, state).TrialStartedAt + StandInState.TrialLength;
                var remaining = ends is { } end ? Math.Max(0, (end - DateTimeOffset.UtcNow).TotalSeconds) : StandInState.TrialLength.TotalSeconds;
                return Results.Json(new CreditUsageDecision
                {
                    Allowed = remaining > 0, RemainingSeconds = remaining, IsCredit = false,
                    Message = remaining > 0 ? "" : "Your free trial has ended."
                });
            }
        });
        signedIn.MapGet("me/api-keys/{provider}", (string provider) =>
            settings[$"Keys:{provider}"] is { Length: > 0 } key ? Results.Json(key) : Message(StatusCodes.Status404NotFound, $"No {provider} key is set."));
    }

    private static IResult Entitlement(HttpContext context, UserData data)
    {
        var expires = data.TrialStartedAt + StandInState.TrialLength;
        var canConnect = expires is null || expires > DateTimeOffset.UtcNow;
        return Results.Json(new
        {
            userId = (string)context.Items[UserKey]!,
            canConnect,
            message = expires is null ? "Your 10-minute free trial starts when you connect."
                : canConnect ? $"Free trial until {expires:HH:mm} UTC." : "Your free trial has ended.",
            entitlement = new
            {
                kind = "trial", productId = "free-trial", label = "Free trial", detail = "10 minutes of live interview help.",
                creditsUsed = 0, activatedAt = data.TrialStartedAt ?? DateTimeOffset.UtcNow, expiresAt = expires,
                paymentMode = "none", status = canConnect ? "active" : "expired"
            }
        });
    }

    private static void MapInterviews(RouteGroupBuilder sessions, StandInState state)
    {
        sessions.MapGet("", (HttpContext context, int? page, int? pageSize) =>
        {
            lock (state.Gate)
            {
                var size = Math.Clamp(pageSize ?? 20, 1, 100);
                var items = Data(context, state).Interviews.Values.OrderByDescending(item => item.CreatedAt)
                    .Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size).Select(Summary).ToList();
                return Results.Json(new { items });
            }
        });
        sessions.MapGet("{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state.Gate)
                return Data(context, state).Interviews.TryGetValue(id, out var item) ? Results.Json(item) : Message(404, "Session not found.");
        });
        sessions.MapPut("{id:guid}", (HttpContext context, Guid id, JsonObject body) =>
        {
            lock (state.Gate)
            {
                var interviews = Data(context, state).Interviews;
                if (!interviews.TryGetValue(id, out var item)) interviews[id] = item = new InterviewRecord { Id = id, CreatedAt = DateTimeOffset.UtcNow };
                item.Title = (string?)body["title"] ?? item.Title;
                item.TargetRole = (string?)body["targetRole"] ?? item.TargetRole;
                item.Company = (string?)body["company"] ?? item.Company;
                item.SessionType = (string?)body["sessionType"] ?? item.SessionType;
                item.Status = (string?)body["status"] ?? item.Status;
                return Results.Json(Summary(item));
            }
        });
        sessions.MapPatch("{id:guid}/status", (HttpContext context, Guid id, JsonObject body) =>
            Change(context, state, id, item => item.Status = (string?)body["status"] ?? item.Status));
        sessions.MapPost("{id:guid}/transcript", (HttpContext context, Guid id, TranscriptItem line) =>
            Change(context, state, id, item => { item.Transcript.RemoveAll(old => old.Id == line.Id); item.Transcript.Add(line); item.Transcript.Sort((a, b) => a.Sequence.CompareTo(b.Sequence)); }));
        sessions.MapPost("{id:guid}/answers", (HttpContext context, Guid id, QuestionItem answer) =>
            Change(context, state, id, item => { item.Questions.RemoveAll(old => old.Id == answer.Id); item.Questions.Add(answer); }));
    }

    private static object Summary(InterviewRecord item)
        => new { item.Id, item.Title, item.TargetRole, item.Company, item.SessionType, item.Status, item.CreatedAt };

    private static IResult Change(HttpContext context, StandInState state, Guid id, Action<InterviewRecord> change)
    {
        lock (state.Gate)
        {
            if (!Data(context, state).Interviews.TryGetValue(id, out var item)) return Message(404, "Session not found.");
            change(item);
            return Results.NoContent();
        }
    }

    private static void MapLocal(RouteGroupBuilder local, StandInState state)
    {
        local.MapGet("ready", (HttpContext context) => { lock (state.Gate) return Data(context, state).Ready; });
        // The body is the zipped older local data (base64 in JSON); the stand-in only notes it came.
        local.MapPost("initialize", (HttpContext context, [Microsoft.AspNetCore.Mvc.FromBody] string snapshot) =>
        {
            lock (state.Gate) Data(context, state).Ready = Convert.FromBase64String(snapshot) is not null;
            return Results.NoContent();
        });

        MapResources(local, "resumes", state, data => data.Resumes);
        MapResources(local, "documents", state, data => data.Documents);
        local.MapPost("documents/read", (HttpContext context, List<Guid> ids) =>
        {
            lock (state.Gate) return Data(context, state).Documents.Where(document => ids.Contains(document.Id)).ToList();
        });

        local.MapPost("profile/resume", (HttpContext context, ResumeProfile resume) =>
        {
            lock (state.Gate) Data(context, state).Resume = resume;
            return Results.NoContent();
        });
        local.MapGet("profile/resume", (HttpContext context) =>
        {
            lock (state.Gate) return Data(context, state).Resume is { } resume ? Results.Json(resume) : Message(404, "No resume saved yet.");
        });
        local.MapPost("profile/prompt", (HttpContext context, PromptSettings prompt) =>
        {
            lock (state.Gate) Data(context, state).Prompt = prompt;
            return Results.NoContent();
        });
        local.MapGet("profile/prompt", (HttpContext context) => { lock (state.Gate) return Data(context, state).Prompt ?? PromptSettings.CreateDefault(); });

        local.MapPost("sessions", (HttpContext context, NewPracticeBody body) =>
        {
            lock (state.Gate)
            {
                var record = new PracticeRecord { Id = Guid.NewGuid(), Mode = body.Mode, Category = body.Category, Title = body.Title ?? "", StartedAt = DateTimeOffset.UtcNow };
                Data(context, state).Practice[record.Id] = record;
                return record.ToSession();
            }
        });
        local.MapPost("sessions/turns", (HttpContext context, SessionTurn turn) =>
            Practice(context, state, turn.SessionId, record => record.Turns.Add(turn)));
        local.MapPost("sessions/{id:guid}/end", (HttpContext context, Guid id) =>
            Practice(context, state, id, record => record.EndedAt ??= DateTimeOffset.UtcNow));
        local.MapGet("sessions", (HttpContext context) =>
        {
            lock (state.Gate) return Data(context, state).Practice.Values.OrderByDescending(record => record.StartedAt).Select(record => record.ToSummary()).ToList();
        });
        local.MapGet("sessions/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state.Gate)
                return Data(context, state).Practice.TryGetValue(id, out var record) ? Results.Json(record.ToSession()) : Message(404, "Session not found.");
        });
        local.MapDelete("sessions/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state.Gate) return Data(context, state).Practice.Remove(id) ? Results.NoContent() : Message(404, "Session not found.");
        });
    }

    private static IResult Practice(HttpContext context, StandInState state, Guid id, Action<PracticeRecord> change)
    {
        lock (state.Gate)
        {
            if (!Data(context, state).Practice.TryGetValue(id, out var record)) return Message(404, "Session not found.");
            change(record);
            return Results.NoContent();
        }
    }

    private static void MapResources(RouteGroupBuilder local, string name, StandInState state, Func<UserData, List<StoredResource>> list)
    {
        local.MapGet(name, (HttpContext context) => { lock (state.Gate) return list(Data(context, state)).OrderByDescending(item => item.UpdatedAt).ToList(); });
        local.MapPost(name, (HttpContext context, ResourceBody body) =>
        {
            lock (state.Gate)
            {
                var resource = new StoredResource { Id = Guid.NewGuid(), FileName = Path.GetFileName(body.FileName ?? ""), ExtractedText = body.Text ?? "", UpdatedAt = DateTimeOffset.UtcNow };
                list(Data(context, state)).Add(resource);
                return resource;
            }
        });
        local.MapGet(name + "/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state.Gate) return list(Data(context, state)).FirstOrDefault(item => item.Id == id) is { } found ? Results.Json(found) : Message(404, "Not found.");
        });
    }

    private sealed record LoginBody(string? Email, string? Password);
    private sealed record RefreshBody(string? RefreshToken);
    private sealed record ResourceBody(string? OwnerUserId, string? FileName, string? Text);
    private sealed record NewPracticeBody(SessionMode Mode, InterviewCategory Category, string? Title);
}
