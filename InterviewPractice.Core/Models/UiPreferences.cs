/*
 * Persisted window and appearance preferences, with Clamp to bring loaded values back into range
 * before they are applied. Clamp resets bad opacity, limits the transcript line count, normalizes
 * both colors through ThemeColor with fixed fallbacks, drops non-finite window positions and
 * non-finite or non-positive sizes, and rewrites the cursor-hide shortcut through
 * CursorHideChord.Parse.
 */
namespace InterviewPractice.Core.Models;

public sealed class UiPreferences
{
    public const double MinimumOpacity = 0.12;
    public const double MaximumOpacity = 1.0;
    public const int MinimumTranscriptLines = 1;
    public const int MaximumTranscriptLines = 12;

    public const double MinimumTranscriptLineSlider = 1.0;
    public const double MaximumTranscriptLineSlider = 12.0;

    public AppTheme Theme { get; set; } = AppTheme.Custom;
    public double Opacity { get; set; } = 1.0;
    public string SnapPosition { get; set; } = "TopRight";
    public bool LoopbackEnabled { get; set; } = true;
    public string DashboardUrl { get; set; } = "https://dashboard.example";
    public bool ExcludeFromCapture { get; set; } = true;

    /// <summary>Chord name shown on Settings. Runtime parsing lives in <see cref="Services.CursorHideChord"/>.</summary>
    public string CursorHideShortcut { get; set; } = "Ctrl+Shift+X";

    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public int TranscriptLineCount { get; set; } = 6;
    public string BackgroundColor { get; set; } = "#000000";
    public string TextColor { get; set; } = "#FFFFFF";
    public string? MicrophoneId { get; set; }

    /// <summary>Bounds persisted preferences before they become window/UI settings.</summary>
    public void Clamp()
    {
        // NaN and non-positive opacity reset to fully opaque instead of clamping to the minimum,
        // so 0 becomes 1.0 rather than 0.12; positive infinity is left to the clamp below, which
        // gives 1.0.
        if (double.IsNaN(Opacity) || Opacity <= 0)
        {
            Opacity = 1.0;
        }

        Opacity = Math.Clamp(Opacity, MinimumOpacity, MaximumOpacity);
        // A count of 0 becomes 1, and 20 becomes 12.
        TranscriptLineCount = Math.Clamp(TranscriptLineCount, MinimumTranscriptLines, MaximumTranscriptLines);

        if (Services.ThemeColor.TryNormalize(BackgroundColor, out var background))
        {
            BackgroundColor = background;
        }
        else
        {
            BackgroundColor = "#000000";
        }

        if (Services.ThemeColor.TryNormalize(TextColor, out var text))
        {
            TextColor = text;
        }
        else
        {
            TextColor = "#FFFFFF";
        }

        // An undefined theme value falls back to System, not to the Custom default.
        if (!Enum.IsDefined(Theme))
        {
            Theme = AppTheme.System;
        }

        if (WindowLeft is { } left && !double.IsFinite(left))
        {
            WindowLeft = null;
        }

        if (WindowTop is { } top && !double.IsFinite(top))
        {
            WindowTop = null;
        }

        // Zero or negative sizes are cleared to null, as are infinities and NaN.
        if (WindowWidth is { } width && (!double.IsFinite(width) || width <= 0))
        {
            WindowWidth = null;
        }

        if (WindowHeight is { } height && (!double.IsFinite(height) || height <= 0))
        {
            WindowHeight = null;
        }

        // Stores the parsed chord's text, so the saved string takes whatever form Parse returns.
        CursorHideShortcut = Services.CursorHideChord.Parse(CursorHideShortcut).Text;
    }
}
