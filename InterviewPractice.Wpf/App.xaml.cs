/*
 * Builds the desktop application's logging, configuration and dependency container, then opens the
 * main window once startup work completes. On startup, a file logger is created first, then a
 * generic host whose services come from configuration sections with fallback defaults. The host is
 * started, and the database is initialized before any window appears. Shared state is the single
 * host field, read again on exit and by the UI exception handler, which both tolerate it being
 * null.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Telemetry;
using InterviewPractice.Infrastructure;
using InterviewPractice.Infrastructure.Api;
using InterviewPractice.Infrastructure.Configuration;
using InterviewPractice.Infrastructure.Speech;
using InterviewPractice.Infrastructure.Telemetry;
using InterviewPractice.Wpf.Services;
using InterviewPractice.Wpf.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace InterviewPractice.Wpf;

public partial class App : Application
{
    /// <summary>
    /// Stays null until OnStartup builds it, so every later reader must null-check it.
    /// </summary>
    private IHost? _host;

    public App()
    {
        // Subscribed in the constructor so UI-thread exceptions are caught even before the host
        // exists.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
    }

    private void InitializeHost()
    {
        // One AppPaths instance serves both the log folder here and the container registration
        // below, so both use the same locations.
        var paths = new AppPaths();
        // Assigned before the host is built so that a failure during host setup can still be
        // logged. The file sink writes JSON and starts a new file daily or at 10,485,760 bytes (10
        // × 1024 × 1024), keeping 14 files. The global Information minimum filters events before
        // the sink's Verbose level applies.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .Enrich.WithProperty("app.platform", "wpf")
            .Enrich.WithProperty("service.version", typeof(App).Assembly.GetName().Version?.ToString())
            .Enrich.WithProperty("http.endpoint", "N/A (local desktop operation)")
            .WriteTo.File(
                new JsonFormatter(renderMessage: true),
                Path.Combine(paths.LogDirectory, "app-.log"),
                LogEventLevel.Verbose,
                fileSizeLimitBytes: 10_485_760,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14)
            .CreateLogger();

        // The content root is set to the install folder so configuration files are read from
        // beside the executable. UseSerilog sends host logging to the logger above.
        _host = Host.CreateDefaultBuilder()
            .UseContentRoot(AppContext.BaseDirectory)
            .UseSerilog()
            .ConfigureServices((context, services) =>
            {
                var apiSection = context.Configuration.GetSection("Api");
                // A blank BaseUrl falls back to the default, and any other value is trimmed. A
                // TimeoutSeconds value that does not parse as an integer becomes 30, but any
                // integer is accepted as given, including 0.
                services.AddSingleton(new ApiOptions
                {
                    BaseUrl = string.IsNullOrWhiteSpace(apiSection["BaseUrl"])
                        ? "https://api.sample-service.example/"
                        : apiSection["BaseUrl"]!.Trim(),
                    TimeoutSeconds = int.TryParse(apiSection["TimeoutSeconds"], out var timeout) ? timeout : 30
                });
                // A missing ApiBaseUrl becomes an empty string rather than null. A blank
                // ProductKey becomes "wpf".
                var updateOptions = new UpdateOptions
                {
                    ApiBaseUrl = context.Configuration["Updates:ApiBaseUrl"]?.Trim() ?? "",
                    ProductKey = string.IsNullOrWhiteSpace(context.Configuration["Updates:ProductKey"]) ? "wpf" : context.Configuration["Updates:ProductKey"]!.Trim()
                };
                services.AddSingleton(updateOptions);
                services.AddSingleton(new DeepgramOptions
                {
                    ListenUrl = string.IsNullOrWhiteSpace(context.Configuration["Deepgram:ListenUrl"])
                        ? DeepgramOptions.DefaultListenUrl
                        : context.Configuration["Deepgram:ListenUrl"]!.Trim()
                });
                var newRelicSection = context.Configuration.GetSection("NewRelic");
                // Enabled is false only when the value parses as false. For example, "false" gives
                // !true || false = false, while a missing value or "abc" fails to parse and gives
                // true.
                services.AddSingleton(new NewRelicOptions
                {
                    Enabled = !bool.TryParse(newRelicSection["Enabled"], out var newRelicEnabled) || newRelicEnabled,
                    ApiKey = newRelicSection["ApiKey"]?.Trim() ?? "",
                    AppName = string.IsNullOrWhiteSpace(newRelicSection["AppName"]) ? "MelneNix" : newRelicSection["AppName"]!.Trim(),
                    Region = string.IsNullOrWhiteSpace(newRelicSection["Region"]) ? "US" : newRelicSection["Region"]!.Trim()
                });
                services.AddSingleton(paths);
                services.AddInfrastructure();
                services.AddSingleton<AppNavigator>();
                services.AddSingleton<IFilePicker, WpfFilePicker>();
                services.AddSingleton<IUserDialog, WpfUserDialog>();
                services.AddSingleton<WpfScreenCapture>();
                // Both interfaces resolve the same WpfScreenCapture singleton, so screenshot
                // capture and capture coordination share one instance and its state.
                services.AddSingleton<IScreenshotCapture>(provider => provider.GetRequiredService<WpfScreenCapture>());
                services.AddSingleton<IScreenCaptureCoordinator>(provider => provider.GetRequiredService<WpfScreenCapture>());
                services.AddSingleton<ShellViewModel>();
                // The navigator is the ShellViewModel singleton itself, so navigation calls act on
                // the shell the UI is bound to.
                services.AddSingleton<IShellNavigator>(provider => provider.GetRequiredService<ShellViewModel>());
                services.AddSingleton<MainWindow>();
                services.AddSingleton<SignInViewModel>();
                services.AddSingleton<HistoryViewModel>();
                // Transient view models are created fresh on each resolve, while singletons keep
                // their state for the life of the app.
                services.AddTransient<SessionSetupViewModel>();
                services.AddTransient<ActiveSessionViewModel>();
                services.AddTransient<TranscriptViewModel>();
                services.AddTransient<CreditsViewModel>();
                services.AddTransient<ConnectionSettingsViewModel>();
                services.AddSingleton<DashboardViewModel>();
                services.AddSingleton<ResumeViewModel>();
                services.AddSingleton<PromptViewModel>();
                services.AddSingleton<MockInterviewViewModel>();
                services.AddSingleton<PracticeViewModel>();
                services.AddSingleton<DiscussionViewModel>();
                services.AddSingleton<SettingsViewModel>();
                services.AddSingleton<MainViewModel>();
            })
            .Build();
    }

    /// <summary>
    /// This is async void, so the whole body is wrapped in a try block: an exception escaping after
    /// an await would not reach a caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            InitializeHost();
            await _host!.StartAsync();
            // Runs after the host starts and before the window is shown, so views never open
            // against an uninitialized database.
            await _host.Services.GetRequiredService<IDatabaseInitializer>()
                .InitializeAsync();
            try
            {
                // A telemetry failure is swallowed so it cannot abort an otherwise successful
                // start.
                _host.Services.GetRequiredService<IAppTelemetry>().Track(new AppTelemetryEvent(AppTelemetryNames.Categories.System,
                    AppTelemetryNames.Actions.AppStart, AppTelemetryNames.Outcomes.Success, "WPF app started"));
            }
            catch { }
            // The window is resolved from the container so its dependencies are injected. It is
            // then set as the application's main window.
            var window = _host.Services.GetRequiredService<MainWindow>();
            MainWindow = window;
            window.Show();
        }
        catch (Exception exception)
        {
            Log.Fatal(exception, "MelneNix failed to start.");
            try
            {
                // The host may be null if building it threw. GetService is used instead of
                // GetRequiredService so a missing telemetry service yields null instead of a
                // second exception.
                _host?.Services.GetService<IAppTelemetry>()?.Track(new AppTelemetryEvent(
                    AppTelemetryNames.Categories.System,
                    AppTelemetryNames.Actions.AppStart,
                    AppTelemetryNames.Outcomes.Failure,
                    "WPF app failed to start",
                    ErrorClass: exception.GetType().Name,
                    Properties: new Dictionary<string, object?> { ["exceptionType"] = exception.GetType().Name, ["exception.message"] = exception.Message }));
            }
            catch { }
            // An InterviewPracticeException shows its own message. IO and access errors get a
            // permissions and disk-space hint, and anything else gets a generic message.
            MessageBox.Show(
                exception is InterviewPracticeException ? exception.Message : exception is IOException or UnauthorizedAccessException
                    ? "MelneNix cannot access its local application data. Check folder permissions and available disk space, then try again."
                    : "MelneNix could not start. Check the installed configuration or contact support.",
                "MelneNix",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Ends with exit code -1, which still runs OnExit so the host is disposed and the log
            // flushed.
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (_host is not null)
            {
                // Stopping is capped at 3 seconds so a hanging service cannot keep the process
                // alive on exit. It is waited for here, since WPF does not await OnExit and the
                // process would end before the host is disposed and the log flushed.
                _host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
                _host.Dispose();
            }
        }
        catch (Exception exception)
        {
            // Cleanup errors are logged rather than rethrown so base.OnExit still runs.
            Log.Warning(exception, "Shutdown cleanup failed.");
        }
        finally
        {
            // Runs in finally so buffered log events are written even when stopping the host
            // fails.
            Log.CloseAndFlush();
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Logs, tracks and reports any exception that reaches the UI dispatcher, as long as telemetry
    /// does not throw.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        Log.Error(args.Exception, "Unhandled UI exception.");
        try
        {
            _host?.Services.GetService<IAppTelemetry>()?.Track(new AppTelemetryEvent(
                AppTelemetryNames.Categories.System,
                AppTelemetryNames.Actions.UnhandledException,
                AppTelemetryNames.Outcomes.Failure,
                "Unhandled UI exception",
                ErrorClass: args.Exception.GetType().Name,
                Properties: new Dictionary<string, object?> { ["exceptionType"] = args.Exception.GetType().Name, ["exception.message"] = args.Exception.Message }));
        }
        catch { }
        // Only InterviewPracticeException messages are shown to the user. Other exceptions get a
        // generic text pointing to the log.
        MessageBox.Show(
            args.Exception is InterviewPracticeException exception ? exception.Message : "Something went wrong. Details were written to the application log.",
            "MelneNix",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the dialog closes
        // instead of terminating.
        args.Handled = true;
    }
}
