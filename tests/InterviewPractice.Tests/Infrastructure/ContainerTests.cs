/*
 * Builds the dependency-injection container the way the app does before adding its WPF services,
 * then resolves each service a view model depends on. ValidateOnBuild fails the build if any
 * registration has an unresolvable dependency. ValidateScopes makes resolving a scoped service
 * from the root provider throw, so passing means every listed service is singleton or transient.
 * The last checks pin lifetimes: one instance shared behind two interfaces, and a fresh
 * question-context service per resolve.
 */
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Telemetry;
using InterviewPractice.Infrastructure;
using InterviewPractice.Infrastructure.Api;
using InterviewPractice.Infrastructure.Configuration;
using InterviewPractice.Infrastructure.Speech;
using InterviewPractice.Infrastructure.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace InterviewPractice.Tests.Infrastructure;

public sealed class ContainerTests
{
    /// <summary>Registered the way App.xaml.cs does before the Wpf services are added.</summary>
    [Fact]
    public void Every_service_a_view_model_takes_resolves()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // Option objects and the temp paths are registered as ready-made instances before
        // AddInfrastructure.
        services.AddSingleton(new ApiOptions { BaseUrl = "https://127.0.0.1:5443/" });
        services.AddSingleton(new UpdateOptions { ApiBaseUrl = "https://127.0.0.1:5443/" });
        services.AddSingleton(new NewRelicOptions());
        services.AddSingleton(new DeepgramOptions());
        services.AddSingleton(StandInFixture.TempPaths());
        services.AddInfrastructure();
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        Type[] wanted =
        [
            typeof(IAuthenticationService), typeof(IInterviewSessionRepository), typeof(ILocalResourceRepository),
            typeof(IProfileRepository), typeof(IResumeParser), typeof(IEntitlementService), typeof(IAiSettingsStore),
            typeof(IAiModelCatalog), typeof(IUiPreferencesStore), typeof(IAudioCaptureSession), typeof(IAppTelemetry),
            typeof(IQuestionContextService), typeof(IAiAnswerService), typeof(IInterviewCoach), typeof(ISessionRepository),
            typeof(IMeetingAudioTranscriber), typeof(ISpeechToTextService), typeof(IAiClient), typeof(IUpdateService),
            typeof(IDatabaseInitializer), typeof(ApiTokenStore), typeof(RequiredUpdateNotifier)
        ];
        foreach (var type in wanted) Assert.NotNull(provider.GetRequiredService(type));

        // Entitlement and credit usage must be the same object, so state recorded through one is
        // seen through the other. DesktopMigration is likewise the same object as the registered
        // database initializer.
        Assert.Same(provider.GetRequiredService<IEntitlementService>(), provider.GetRequiredService<ICreditUsageService>());
        Assert.Same(provider.GetRequiredService<DesktopMigration>(), provider.GetRequiredService<IDatabaseInitializer>());
        // IQuestionContextService is transient: each resolve gives a new instance.
        Assert.NotSame(provider.GetRequiredService<IQuestionContextService>(), provider.GetRequiredService<IQuestionContextService>());
    }
}
