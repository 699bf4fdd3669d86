/*
 * Exercises the desktop API client against the HTTP server in StandInFixture. It covers sign-in,
 * session storage and history, token refresh, provider keys, plan and trial rules, the
 * required-update signal and per-request headers. server.Client() returns a fresh set of parts
 * (Api, Tokens, Updates, Options, Paths), so handlers and stored tokens do not carry across tests.
 * Settings changed through Set are restored in finally blocks because the whole class shares the
 * fixture, and server.State is touched only under its Gate lock.
 */
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Models;
using InterviewPractice.Infrastructure.Api;
using InterviewPractice.Infrastructure.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace InterviewPractice.Tests.Infrastructure;

public sealed class ApiClientTests(StandInFixture server) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// Wraps the client's Api with a UI preferences store on the same Paths to build the
    /// authentication service under test.
    /// </summary>
    private static ApiAuthenticationService Auth(ApiClientParts client)
        => new(client.Api, new JsonUiPreferencesStore(client.Paths, NullLogger<JsonUiPreferencesStore>.Instance), NullLogger<ApiAuthenticationService>.Instance);

    [Fact]
    public async Task Sign_in_is_refused_for_blank_or_wrong_credentials_with_the_message()
    {
        var client = server.Client();
        var invalidated = false;
        client.Tokens.SessionInvalidated += _ => invalidated = true;
        var auth = Auth(client);

        // A blank email is refused by the service itself, with a fixed prompt to the user.
        var blank = await Assert.ThrowsAsync<InterviewPracticeException>(() => auth.SignInAsync(" ", "secret", CancellationToken.None));
        Assert.Equal("Enter your email and password to sign in.", blank.Message);
        // The server's own words reach the user, and a refused sign-in is not a lost session.
        var refused = await Assert.ThrowsAsync<InterviewPracticeException>(() => client.Api.LoginAsync("sam@example.com", "", CancellationToken.None));
        Assert.Equal("Enter the email and password of your account.", refused.Message);
        // Because the refusal came from sign-in, SessionInvalidated is not raised and no user
        // becomes current.
        Assert.False(invalidated);
        Assert.Null(auth.GetCurrentUser());
    }

    [Fact]
    public async Task Signed_in_user_saves_an_interview_and_finds_it_in_history()
    {
        var client = server.Client();
        var auth = Auth(client);
        // The email carries surrounding spaces yet signs in. The returned id parses as a GUID and
        // the display name is the email's local part.
        var user = await auth.SignInAsync(" sam@example.com ", "secret", CancellationToken.None);
        Assert.True(Guid.TryParse(user.Id, out _));
        Assert.Equal((AuthenticationKind.Account, "sam"), (user.Kind, user.DisplayName));

        var sessions = new ApiInterviewSessionRepository(client.Api, auth);
        var session = new InterviewSession { TargetRole = "Engineer", Company = "Acme", OwnerUserId = user.Id };
        // Saving a draft fills the passed object's title from role and company and sets its status
        // to Draft.
        await sessions.SaveDraftAsync(session, CancellationToken.None);
        Assert.Equal(("Engineer at Acme", InterviewSessionStatus.Draft), (session.Title, session.Status));

        // The session moves to Ongoing, gets one transcript segment and one answer, then moves to
        // Ended, so later reads should find exactly one of each.
        await sessions.UpdateStatusAsync(session.Id, InterviewSessionStatus.Ongoing, CancellationToken.None);
        await sessions.AddTranscriptSegmentAsync(new TranscriptSegment { SessionId = session.Id, Sequence = 1, Speaker = "Interviewer", Text = "Why Acme?" }, CancellationToken.None);
        await sessions.AddAnswerAsync(new GeneratedAnswer { SessionId = session.Id, Question = "Why Acme?", Answer = "Because.", Source = AnswerSource.Automatic }, CancellationToken.None);
        await sessions.UpdateStatusAsync(session.Id, InterviewSessionStatus.Ended, CancellationToken.None);

        // A newer draft must not push the ended session out of a history limited to one.
        await sessions.SaveDraftAsync(new InterviewSession { TargetRole = "Tester", OwnerUserId = user.Id }, CancellationToken.None);
        // The owner id is sent upper-cased and still matches, so owner comparison ignores case.
        // With Limit 1 the single result is the ended session even though the draft is newer.
        var listed = await sessions.ListAsync(new SessionQuery { OwnerUserId = user.Id.ToUpperInvariant(), ActiveOrEndedOnly = true, Limit = 1 }, CancellationToken.None);
        Assert.Equal(InterviewSessionStatus.Ended, Assert.Single(listed).Status);
        var stored = await sessions.GetAsync(session.Id, CancellationToken.None);
        Assert.Equal(("Interviewer", "Why Acme?"), (stored!.Segments.Single().Speaker, stored.Segments.Single().Text));
        Assert.Equal(AnswerSource.Automatic, stored.Answers.Single().Source);
        // An unknown id reads as null rather than an error.
        Assert.Null(await sessions.GetAsync(Guid.NewGuid(), CancellationToken.None));

        // Listing another user's sessions is refused with an exception.
        await Assert.ThrowsAsync<InterviewPracticeException>(() => sessions.ListAsync(new SessionQuery { OwnerUserId = "someone-else" }, CancellationToken.None));
    }

    [Fact]
    public async Task Expired_token_is_refreshed_once_and_a_failed_refresh_ends_the_session()
    {
        var client = server.Client();
        string? invalidated = null;
        client.Tokens.SessionInvalidated += message => invalidated = message;
        var login = await client.Api.LoginAsync("kim@example.com", "secret", CancellationToken.None);
        var entitlement = new ApiEntitlementService(client.Api);

        // Forget runs under Gate because the server's request handlers share that state. Dropping
        // only access tokens makes the next call fail on the old token; the client recovers by
        // refreshing, so the entitlement call succeeds and no invalidation is raised.
        lock (server.State.Gate) server.State.Forget(login.User.Id, refreshTokens: false);
        Assert.True((await entitlement.EvaluateAsync(new InterviewSession(), CancellationToken.None)).CanConnect);
        Assert.Null(invalidated);

        // With refresh tokens also gone the refresh fails and the call throws. SessionInvalidated
        // then carries the same message the caller sees.
        lock (server.State.Gate) server.State.Forget(login.User.Id, refreshTokens: true);
        var failure = await Assert.ThrowsAsync<InterviewPracticeException>(() => entitlement.EvaluateAsync(new InterviewSession(), CancellationToken.None));
        Assert.Equal(failure.Message, invalidated);
    }

    [Fact]
    public async Task Provider_keys_come_over_https_and_a_missing_key_is_a_clear_error()
    {
        var client = server.Client();
        await client.Api.LoginAsync("lee@example.com", "secret", CancellationToken.None);
        // The credential source reads keys through the signed-in Api and takes the client's
        // Options.
        var keys = new ApiProviderCredentialSource(client.Api, client.Options);
        Assert.Equal(StandInFixture.DeepgramKey, await keys.GetRequiredKeyAsync("deepgram", CancellationToken.None));

        // An empty stored key comes back from the server as null, and GetRequiredKeyAsync turns
        // that into an error naming the provider.
        server.Set("Keys:groq", "");
        try
        {
            Assert.Null(await client.Api.GetNullableAsync<string>("api/v1/wpf/me/api-keys/groq", CancellationToken.None));
            var missing = await Assert.ThrowsAsync<InterviewPracticeException>(() => keys.GetRequiredKeyAsync("groq", CancellationToken.None));
            Assert.Contains("groq", missing.Message);
        }
        finally
        {
            // Restored so other tests sharing the fixture still get a Groq key.
            server.Set("Keys:groq", StandInFixture.GroqKey);
        }

        // A client built with https set to false is refused, with a message mentioning HTTPS.
        var plain = server.Client(https: false);
        var refused = await Assert.ThrowsAsync<InterviewPracticeException>(() => new ApiProviderCredentialSource(plain.Api, plain.Options).GetRequiredKeyAsync("groq", CancellationToken.None));
        Assert.Contains("HTTPS", refused.Message);
    }

    [Fact]
    public async Task Plan_answers_unpaid_with_a_ten_minute_trial_from_the_first_start()
    {
        var client = server.Client();
        await client.Api.LoginAsync("pat@example.com", "secret", CancellationToken.None);
        var plan = new ApiEntitlementService(client.Api);

        // Before any interview starts, the plan is Free, can connect, and has no end time.
        var before = await plan.EvaluateAsync(new InterviewSession(), CancellationToken.None);
        Assert.Equal((EntitlementKind.Free, true, null), (before.Kind, before.CanConnect, before.AllowedUntilUtc));
        var started = await plan.BeginInterviewAccessAsync(new InterviewSession(), CancellationToken.None);
        // Starting access sets an end about ten minutes ahead; the 9 to 10 minute range allows for
        // time spent on the calls.
        Assert.InRange(started.AllowedUntilUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
        // A "start" usage report of 0 is allowed and is not counted as a credit.
        var usage = await plan.ReportUsageAsync(Guid.NewGuid(), "start", 0, CancellationToken.None);
        Assert.Equal((true, false), (usage.Allowed, usage.IsCredit));
    }

    [Fact]
    public async Task An_unsupported_version_raises_the_required_update()
    {
        var client = server.Client();
        var raised = 0;
        client.Updates.UpdateRequired += () => raised++;
        // A minimum version above the current one makes the server refuse requests. The client
        // then raises UpdateRequired exactly once and throws a message saying the version is no
        // longer supported.
        server.Set("MinimumVersion", "999.0.0.0");
        try
        {
            var failure = await Assert.ThrowsAsync<InterviewPracticeException>(() => client.Api.LoginAsync("old@example.com", "secret", CancellationToken.None));
            Assert.Contains("no longer supported", failure.Message);
            Assert.Equal(1, raised);
        }
        finally
        {
            server.Set("MinimumVersion", "0.0.0.0");
        }
    }

    [Fact]
    public async Task Version_and_installation_headers_go_on_every_request()
    {
        // Fresh temp paths mean the installation-id.txt read afterwards was written by these
        // handlers.
        var paths = StandInFixture.TempPaths();
        var seen = new List<HttpRequestMessage>();
        using var invoker = new HttpMessageInvoker(new DesktopVersionHeaders(paths) { InnerHandler = new Recorder(seen) });
        using var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/");
        // The same request object is sent twice, so seen[0] and seen[1] are that one object. A
        // single header value shows the second send does not add the headers again.
        await invoker.SendAsync(request, CancellationToken.None);
        await invoker.SendAsync(request, CancellationToken.None);
        // A second handler over the same paths must reuse the stored id rather than make a new
        // one.
        using var again = new HttpMessageInvoker(new DesktopVersionHeaders(paths) { InnerHandler = new Recorder(seen) });
        await again.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/"), CancellationToken.None);

        Assert.Equal(DesktopVersionHeaders.CurrentVersion, Assert.Single(seen[1].Headers.GetValues("X-Wpf-Version")));
        var installation = Assert.Single(seen[1].Headers.GetValues("X-Wpf-Installation-Id"));
        // The id sent is exactly the text of installation-id.txt under the paths root.
        Assert.Equal(File.ReadAllText(Path.Combine(paths.Root, "installation-id.txt")), installation);
        Assert.Equal(installation, seen[2].Headers.GetValues("X-Wpf-Installation-Id").Single());
    }

    /// <summary>
    /// Ends the handler pipeline by keeping each request and answering 200 without any network
    /// call.
    /// </summary>
    private sealed class Recorder(List<HttpRequestMessage> seen) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            seen.Add(request);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
        }
    }
}
