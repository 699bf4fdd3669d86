using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using InterviewPractice.Core.Telemetry;
using InterviewPractice.Infrastructure.AI;
using InterviewPractice.Infrastructure.Api;
using InterviewPractice.Infrastructure.Configuration;
using InterviewPractice.Infrastructure.Speech;
using InterviewPractice.Infrastructure.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Infrastructure;

/// <summary>
/// Registers every Infrastructure service. The host registers AppPaths and the option objects
/// (ApiOptions, UpdateOptions, NewRelicOptions, DeepgramOptions) from its settings first.
/// </summary>
public static class InfrastructureServices
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<ApiTokenStore>();
        services.AddSingleton<DesktopMigration>();
        services.AddSingleton<IDatabaseInitializer>(provider => provider.GetRequiredService<DesktopMigration>());
        services.AddSingleton<DesktopVersionHeaders>();
        services.AddSingleton<RequiredUpdateNotifier>();
        services.AddSingleton<MelneNixApiClient>();
        services.AddSingleton<IAuthenticationService, ApiAuthenticationService>();
        services.AddSingleton<ApiEntitlementService>();
        services.AddSingleton<IEntitlementService>(provider => provider.GetRequiredService<ApiEntitlementService>());
        services.AddSingleton<ICreditUsageService>(provider => provider.GetRequiredService<ApiEntitlementService>());
        services.AddSingleton<IInterviewSessionRepository, ApiInterviewSessionRepository>();
        services.AddSingleton<ILocalResourceRepository, ApiLocalResourceRepository>();
        services.AddSingleton<IProfileRepository, ApiProfileRepository>();
        services.AddSingleton<ISessionRepository, ApiSessionRepository>();
        services.AddSingleton<IProviderCredentialSource, ApiProviderCredentialSource>();

        services.AddSingleton<IAiSettingsStore, JsonAiSettingsStore>();
        services.AddSingleton<IUiPreferencesStore, JsonUiPreferencesStore>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<INewRelicSettingsStore, NewRelicSettingsStore>();
        services.AddSingleton<IAppTelemetry, NewRelicTelemetry>();

        services.AddSingleton<IAiModelCatalog>(provider => AiModelCatalog.Create(AiModelFileLoader.Load(
            provider.GetRequiredService<AppPaths>().AiModelsPath,
            provider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(AiModelFileLoader)))));
        services.AddSingleton<IAiClient, AiClient>();
        services.AddSingleton<IAiAnswerService, AiAnswerService>();
        services.AddSingleton<IInterviewCoach, InterviewCoach>();
        services.AddSingleton<IResumeParser, ResumeParser>();
        // One question context per active session screen.
        services.AddTransient<IQuestionContextService, QuestionContextService>();

        // Setup starts the capture and the active screen carries on with the same one.
        services.AddSingleton<DeepgramMicrophoneTranscriber>();
        services.AddSingleton<InterviewMeetingAudio>();
        services.AddSingleton<IAudioCaptureSession, AudioCaptureSession>();
        services.AddSingleton<IMeetingAudioTranscriber, MeetingPlaybackTranscriber>();
        services.AddSingleton<ISpeechToTextService, SpeechToTextService>();
        return services;
    }
}
