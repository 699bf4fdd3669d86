namespace InterviewPractice.Infrastructure.Configuration;

/// <summary>
/// Where the app keeps its files: one folder under the user's local application data, created on
/// first use. A root can be given so a second copy of the data lives elsewhere.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InterviewPractice");
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }
    public string LogDirectory => Path.Combine(Root, "logs");
    public string SettingsPath => Path.Combine(Root, "ai-settings.json");
    public string UiPreferencesPath => Path.Combine(Root, "ui-preferences.json");
    public string ApiTokenPath => Path.Combine(Root, "api-tokens.bin");
    public string GroqSecretPath => Path.Combine(Root, "groq-key.bin");
    public string AiModelsPath => Path.Combine(Root, "ai-models.json");
    public string WhisperModelPath => Path.Combine(Root, "models", "ggml-base.en.bin");
}
