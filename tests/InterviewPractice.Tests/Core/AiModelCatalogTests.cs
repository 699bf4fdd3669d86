using InterviewPractice.Core.Models;

namespace InterviewPractice.Tests.Core;

public sealed class AiModelCatalogTests
{
    private const string Claude = "claude-haiku-4-5-20251001";
    private const string GroqModel = "openai/gpt-oss-120b";
    private readonly InterviewPractice.Core.Interfaces.IAiModelCatalog _catalog = AiModelCatalog.Create();

    [Fact]
    public void Describe_routes_each_model_to_its_service()
    {
        // A known Claude model with no saved URL gets the Anthropic base URL, and it is the only
        // case here with prompt caching on.
        var claude = _catalog.Describe(Claude, null);
        Assert.Equal((AiModelCatalog.AnthropicBaseUrl, AiProvider.Anthropic, true), (claude.BaseUrl, claude.Provider, claude.UsesPromptCaching));

        // A known Groq model saved with another service's URL goes back to Groq.
        var groq = _catalog.Describe(GroqModel, "https://api.anthropic.com");
        // A model starting with "claude-" that the catalog does not know is sent to Anthropic even
        // from a proxy URL, unlike the known Claude model on the proxy above.
        Assert.Equal((AiModelCatalog.GroqBaseUrl, AiProvider.Groq, false), (groq.BaseUrl, groq.Provider, groq.UsesPromptCaching));

        // A Claude model on a proxy is sent through that proxy as OpenAI-compatible.
        var proxied = _catalog.Describe(Claude, " https://proxy.example/v1 ");
        // The saved URL is trimmed of surrounding spaces before use.
        Assert.Equal(("https://proxy.example/v1", AiProvider.OpenAiCompatible, false), (proxied.BaseUrl, proxied.Provider, proxied.UsesPromptCaching));

        // Same family keeps the saved path.
        Assert.Equal("https://api.anthropic.com/v1/", _catalog.Describe(Claude, "https://api.anthropic.com/v1/").BaseUrl);
    }

    [Fact]
    public void Describe_guesses_unknown_models_from_id_and_host()
    {
        Assert.Equal(AiProvider.Groq, _catalog.Describe("llama-x", "https://eu.api.groq.com/openai/v1").Provider);
        var claude = _catalog.Describe("claude-next", "https://proxy.example");
        Assert.Equal((AiModelCatalog.AnthropicBaseUrl, AiProvider.Anthropic), (claude.BaseUrl, claude.Provider));
        Assert.Equal(AiProvider.OpenAiCompatible, _catalog.Describe("local", "http://127.0.0.1:8080/v1").Provider);
    }

    [Fact]
    public void ForSession_uses_the_session_model_on_its_own_service_unless_it_is_the_settings_model()
    {
        // A session model that differs from the settings model goes to its own service, Groq, and
        // the saved proxy is ignored.
        var picked = _catalog.ForSession(Claude, "https://proxy.example/v1", GroqModel);
        Assert.Equal((GroqModel, AiModelCatalog.GroqBaseUrl), (picked.ModelId, picked.BaseUrl));

        // The match with the settings model ignores case and surrounding spaces, so the proxy is
        // kept.
        var same = _catalog.ForSession(Claude, "https://proxy.example/v1", " CLAUDE-haiku-4-5-20251001 ");
        Assert.Equal(("https://proxy.example/v1", AiProvider.OpenAiCompatible), (same.BaseUrl, same.Provider));

        // A blank session model falls back to the settings model.
        Assert.Equal(Claude, _catalog.ForSession(Claude, null, "  ").ModelId);
    }

    [Fact]
    public void Choices_keeps_an_unknown_saved_model_and_merge_drops_duplicates()
    {
        // An unknown saved model is added as one extra option after the built-in ones and marked
        // as preserved.
        var choices = _catalog.Choices("my-local-model", "http://127.0.0.1:9000/v1");
        Assert.Equal(AiModelCatalog.BuiltIn.Count + 1, choices.Options.Count);
        Assert.Same(choices.Selected, choices.Options[^1]);
        Assert.True(choices.Selected.IsPreserved);
        Assert.Equal(AiProvider.OpenAiCompatible, choices.Selected.Provider);

        Assert.Equal(AiModelCatalog.Default, _catalog.Choices(null, null).Selected);

        // Duplicate ids are matched ignoring case and spaces, and the built-in entry wins. An
        // empty id is dropped, and a blank display name takes the trimmed model id.
        var merged = AiModelCatalog.Create(
        [
            new AiModelOption("Dup", " CLAUDE-haiku-4-5-20251001 ", AiProvider.Groq, "https://x.example"),
            new AiModelOption("", "", AiProvider.Groq, "https://x.example"),
            new AiModelOption(" ", " extra ", AiProvider.OpenAiCompatible, " https://x.example ")
        ]);
        Assert.Equal(AiModelCatalog.BuiltIn.Count + 1, merged.Models.Count);
        Assert.Equal(("extra", "extra", "https://x.example"), (merged.Models[^1].DisplayName, merged.Models[^1].ModelId, merged.Models[^1].BaseUrl));
        Assert.Equal(AiProvider.Anthropic, merged.Find(Claude)!.Provider);
    }
}
