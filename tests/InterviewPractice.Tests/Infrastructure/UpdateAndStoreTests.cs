/*
 * Runs the desktop update check against the server started by StandInFixture, the entitlement
 * mapping, and the two JSON settings stores. The update test changes the shared server's version
 * settings mid-test and restores the fixture's starting values in a finally block, so the other
 * tests in the class see defaults. Each store test works in a fresh temporary data folder, so
 * saved files never leak between tests.
 */
using InterviewPractice.Core.Models;
using InterviewPractice.Infrastructure.Api;
using InterviewPractice.Infrastructure.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace InterviewPractice.Tests.Infrastructure;

public sealed class UpdateAndStoreTests(StandInFixture server) : IClassFixture<StandInFixture>
{
    private static readonly Version Current = Version.Parse(DesktopVersionHeaders.CurrentVersion);
    private static readonly string Newer = new Version(Current.Major + 1, 0, 0, 0).ToString();

    /// <summary>
    /// Builds a new UpdateService for every check, pointed at the given base URL, with no
    /// cancellation.
    /// </summary>
    private Task<UpdateCheckResult> CheckAsync(string baseUrl)
        => new UpdateService(new UpdateOptions { ApiBaseUrl = baseUrl }, NullLogger<UpdateService>.Instance).CheckAsync(CancellationToken.None);

    [Fact]
    public async Task Update_check_reports_each_outcome_and_never_throws()
    {
        // A whitespace-only base URL reports NotConfigured instead of throwing.
        Assert.Equal(UpdateStatus.NotConfigured, (await CheckAsync(" ")).Status);
        // Port 1 on loopback is expected to refuse the connection, which must surface as
        // CheckFailed.
        Assert.Equal(UpdateStatus.CheckFailed, (await CheckAsync("http://127.0.0.1:1/")).Status);

        var upToDate = await CheckAsync(server.Http.ToString());
        // The fixture starts with LatestVersion equal to the current version, so nothing newer is
        // offered.
        Assert.Equal((UpdateStatus.UpToDate, false, DesktopVersionHeaders.CurrentVersion), (upToDate.Status, upToDate.IsRequired, upToDate.Version));

        // Set rewrites the running server's configuration, so the next check already sees the
        // newer version.
        server.Set("LatestVersion", Newer);
        try
        {
            var available = await CheckAsync(server.Http.ToString());
            Assert.Equal((UpdateStatus.UpdateAvailable, false), (available.Status, available.IsRequired));
            Assert.Equal(("https://127.0.0.1/download", Newer), (available.DownloadUrl, available.LatestVersion));

            server.Set("MinimumVersion", Newer);
            // The trailing slash is trimmed to show that a base URL without one still reaches the
            // same endpoint.
            var required = await CheckAsync(server.Http.ToString().TrimEnd('/'));
            Assert.True(required.IsRequired);
            Assert.False(string.IsNullOrWhiteSpace(required.Message));
        }
        finally
        {
            // Restores the exact values the fixture configured at start-up.
            server.Set("LatestVersion", DesktopVersionHeaders.CurrentVersion);
            server.Set("MinimumVersion", "0.0.0.0");
        }
    }

    /// <summary>
    /// Plan names are matched after trimming and regardless of case; an unknown name counts as Free
    /// only while CanConnect is true, and Denied otherwise.
    /// </summary>
    [Theory]
    [InlineData("Pro", true, EntitlementKind.Paid)]
    [InlineData(" free-trial ", true, EntitlementKind.Free)]
    [InlineData("mystery", true, EntitlementKind.Free)]
    [InlineData("mystery", false, EntitlementKind.Denied)]
    [InlineData(null, false, EntitlementKind.Denied)]
    public void EntitlementDecisionMapper_maps_plan_names_to_kinds(string? kind, bool canConnect, EntitlementKind expected)
    {
        var decision = EntitlementDecisionMapper.Map(new EntitlementApiResponse
        {
            CanConnect = canConnect,
            Message = " ",
            Entitlement = new EntitlementApiModel { Kind = kind!, Detail = "detail", Label = "Plan" }
        });
        // The blank Message " " is expected to give way to the entitlement's Detail text.
        Assert.Equal((expected, canConnect, "detail", "Plan"), (decision.Kind, decision.CanConnect, decision.Message, decision.PlanLabel));
    }

    [Fact]
    public void Ui_preferences_store_falls_back_on_missing_or_corrupt_files_and_clamps_on_save()
    {
        var paths = StandInFixture.TempPaths();
        var store = new JsonUiPreferencesStore(paths, NullLogger<JsonUiPreferencesStore>.Instance);
        // With no file on disk, Load returns defaults, including six transcript lines.
        Assert.Equal(6, store.Load().TranscriptLineCount);

        File.WriteAllText(paths.UiPreferencesPath, "{ not json");
        Assert.Equal(1.0, store.Load().Opacity);

        // Every value is out of range: opacity 5 is clamped to 1.0, 30 lines to 12, and the short
        // colour #abc is expanded and upper-cased to #AABBCC.
        store.Save(new UiPreferences { Opacity = 5, TranscriptLineCount = 30, BackgroundColor = "#abc" });
        // A second store on the same paths proves the clamped values reached the file.
        var saved = new JsonUiPreferencesStore(paths, NullLogger<JsonUiPreferencesStore>.Instance).Load();
        Assert.Equal((1.0, 12, "#AABBCC"), (saved.Opacity, saved.TranscriptLineCount, saved.BackgroundColor));
    }

    [Fact]
    public void Ai_settings_store_fills_blank_values_and_bounds_the_timeout_on_load()
    {
        var paths = StandInFixture.TempPaths();
        var store = new JsonAiSettingsStore(paths, NullLogger<JsonAiSettingsStore>.Instance);
        Assert.Equal(AiModelCatalog.Default.ModelId, store.Load().Model);

        // "[]" is valid JSON but not an object, and it still falls back to the default 90-second
        // timeout.
        File.WriteAllText(paths.SettingsPath, "[]");
        Assert.Equal(90, store.Load().TimeoutSeconds);

        store.Save(new AiConnectionSettings { Model = " ", BaseUrl = "", TimeoutSeconds = 5 });
        var loaded = store.Load();
        // The blank model and URL are filled from the catalog, and a 5-second timeout is raised to
        // 10.
        Assert.Equal((AiModelCatalog.Default.ModelId, AiModelCatalog.AnthropicBaseUrl, 10), (loaded.Model, loaded.BaseUrl, loaded.TimeoutSeconds));
        store.Save(new AiConnectionSettings { TimeoutSeconds = 600 });
        Assert.Equal(180, store.Load().TimeoutSeconds);
    }
}
