/*
 * Starts the app built by StandInServer.Build on two loopback listeners with free ports: one
 * HTTPS, using a self-signed certificate made in InitializeAsync, and one plain HTTP. In-memory
 * configuration seeds the version settings, download URL and provider keys. Tests read the Https
 * and Http addresses, change settings through Set, and build a fully wired API client with Client,
 * whose handler accepts only this run's certificate. TestKeys hands out the same keys the server
 * was configured with. InitializeAsync must finish before any other member is used.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Infrastructure.Api;
using InterviewPractice.Infrastructure.Configuration;
using InterviewPractice.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace InterviewPractice.Tests;

/// <summary>
/// The stand-in server on free loopback ports, HTTPS with a certificate made for the run plus
/// plain HTTP. Each test class gets its own, so a class may change its settings.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// These values are both configured on the server under StandIn:Keys and returned by TestKeys,
    /// so the two sides agree.
    /// </summary>
    public const string AssistantKey = "test-assistant-key";
    public const string GroqKey = "test-groq-key";
    public const string DeepgramKey = "test-deepgram-key";

    private X509Certificate2 _certificate = null!;

    public WebApplication App { get; private set; } = null!;
    public Uri Https { get; private set; } = null!;
    public Uri Http { get; private set; } = null!;
    /// <summary>
    /// Resolved from the running app's container on each access, so it needs InitializeAsync to
    /// have run first.
    /// </summary>
    public StandInState State => App.Services.GetRequiredService<StandInState>();

    public async Task InitializeAsync()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        // Adds the loopback IP as a subject alternative name, so the certificate names the address
        // clients actually dial.
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Valid from yesterday until tomorrow, which covers the whole run even with small clock
        // differences.
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        App = StandInServer.Build([], builder =>
        {
            builder.Logging.ClearProviders();
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["StandIn:LatestVersion"] = DesktopVersionHeaders.CurrentVersion,
                ["StandIn:MinimumVersion"] = "0.0.0.0",
                ["StandIn:DownloadUrl"] = "https://127.0.0.1/download",
                ["StandIn:Keys:assistant"] = AssistantKey,
                ["StandIn:Keys:groq"] = GroqKey,
                ["StandIn:Keys:deepgram"] = DeepgramKey
            });
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                // Port 0 lets the operating system pick a free port; only this listener serves
                // HTTPS with the run's certificate.
                kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(_certificate));
                kestrel.Listen(IPAddress.Loopback, 0);
            });
        });
        await App.StartAsync();
        // After start-up, App.Urls holds the bound addresses. "https:" and "http:" each match
        // exactly one of them, and the appended "/" lets relative paths resolve under the root.
        Https = new Uri(App.Urls.Single(url => url.StartsWith("https:", StringComparison.Ordinal)) + "/");
        Http = new Uri(App.Urls.Single(url => url.StartsWith("http:", StringComparison.Ordinal)) + "/");
    }

    public async Task DisposeAsync()
    {
        // The app stops before the certificate it serves with is disposed.
        await App.DisposeAsync();
        _certificate.Dispose();
    }

    /// <summary>
    /// Writes e.g. Set("LatestVersion", v) to the key StandIn:LatestVersion in the live
    /// configuration.
    /// </summary>
    public void Set(string key, string? value) => App.Configuration["StandIn:" + key] = value;

    /// <summary>Trusts this run's certificate only, the way a machine trusts the development certificate.</summary>
    public HttpMessageHandler TrustingHandler() => new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == _certificate.GetCertHashString() }
    };

    /// <summary>The app's API client as the container builds it, in a data folder of its own.</summary>
    public ApiClientParts Client(bool https = true)
    {
        // Each client gets its own data folder, so tokens and migration state start empty.
        var paths = TempPaths();
        var options = new ApiOptions { BaseUrl = (https ? Https : Http).ToString() };
        var tokens = new ApiTokenStore(paths, NullLogger<ApiTokenStore>.Instance);
        // Version headers are added by a delegating handler that sends through the
        // certificate-pinning handler.
        var headers = new DesktopVersionHeaders(paths) { InnerHandler = TrustingHandler() };
        var updates = new RequiredUpdateNotifier();
        // The same token store is shared by the migration step and the client, and returned so
        // tests can inspect it.
        var api = new MelneNixApiClient(options, tokens, new DesktopMigration(paths, tokens), headers, updates, NullLogger<MelneNixApiClient>.Instance);
        return new ApiClientParts(api, tokens, updates, paths, options);
    }

    /// <summary>
    /// A GUID in "N" format gives each call a distinct folder under the system temp directory.
    /// </summary>
    public static AppPaths TempPaths() => new(Path.Combine(Path.GetTempPath(), "interview-practice-tests", Guid.NewGuid().ToString("N")));
}

public sealed record ApiClientParts(MelneNixApiClient Api, ApiTokenStore Tokens, RequiredUpdateNotifier Updates, AppPaths Paths, ApiOptions Options);

/// <summary>Provider keys as the account would hand them out, without a signed-in Windows user.</summary>
public sealed class TestKeys(string? assistant = StandInFixture.AssistantKey) : IProviderCredentialSource
{
    /// <summary>
    /// Unknown providers get null; the assistant key can be overridden, e.g. new TestKeys(null)
    /// returns null for "assistant".
    /// </summary>
    public Task<string?> GetRequiredKeyAsync(string provider, CancellationToken cancellationToken) => Task.FromResult(provider switch
    {
        "assistant" => assistant,
        "groq" => StandInFixture.GroqKey,
        "deepgram" => StandInFixture.DeepgramKey,
        _ => null
    });
}
