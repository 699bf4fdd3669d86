/*
 * Checks the pure preference rules in Core with values built inline and compared directly.
 * UiPreferences.Clamp pulls every stored field back into range, and ThemeColor parses, mixes and
 * measures colors. CursorHideChord reads the cursor-hide shortcut, WindowSnap parses, moves and
 * places snap anchors, and CategoryCatalog reads stored category text. Nothing here touches disk
 * or network.
 */
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Tests.Core;

public sealed class PreferenceRulesTests
{
    [Fact]
    public void UiPreferences_Clamp_bounds_every_stored_value()
    {
        // Every field starts out of range or malformed, so one Clamp call exercises each rule. NaN
        // opacity becomes 1.0 and 40 lines drops to 12. The short hex "abc" expands to "#AABBCC",
        // and the unreadable text color falls back to "#FFFFFF". The undefined theme 99 becomes
        // System, and the loosely spaced lowercase shortcut is rewritten in canonical form.
        var preferences = new UiPreferences
        {
            Opacity = double.NaN,
            TranscriptLineCount = 40,
            BackgroundColor = "abc",
            TextColor = "nope",
            Theme = (AppTheme)99,
            WindowLeft = double.NaN,
            WindowTop = 5,
            WindowWidth = -5,
            WindowHeight = double.PositiveInfinity,
            CursorHideShortcut = "ctrl + shift + h"
        };
        preferences.Clamp();
        Assert.Equal((1.0, 12, "#AABBCC", "#FFFFFF", AppTheme.System), (preferences.Opacity, preferences.TranscriptLineCount, preferences.BackgroundColor, preferences.TextColor, preferences.Theme));
        // Window geometry that is NaN, negative or infinite is cleared to null rather than
        // clamped, while the finite top of 5 is kept as 5.0.
        Assert.Equal((null, 5.0, null, null), (preferences.WindowLeft, preferences.WindowTop, preferences.WindowWidth, preferences.WindowHeight));
        Assert.Equal("Ctrl+Shift+H", preferences.CursorHideShortcut);

        // On the low side, 0.05 opacity rises to MinimumOpacity and zero lines becomes 1. A
        // shortcut made only of modifiers falls back to the default chord text.
        var low = new UiPreferences { Opacity = 0.05, TranscriptLineCount = 0, CursorHideShortcut = "Ctrl+Shift" };
        low.Clamp();
        Assert.Equal((UiPreferences.MinimumOpacity, 1, CursorHideChord.DefaultText), (low.Opacity, low.TranscriptLineCount, low.CursorHideShortcut));
    }

    [Fact]
    public void ThemeColor_normalizes_mixes_and_measures_contrast()
    {
        // Surrounding spaces are trimmed and a three-digit hex is doubled digit by digit, while
        // eight digits and a bare "#" are refused.
        Assert.True(ThemeColor.TryNormalize(" #abc ", out var hex));
        Assert.Equal("#AABBCC", hex);
        Assert.False(ThemeColor.TryNormalize("#AABBCCDD", out _));
        Assert.False(ThemeColor.TryNormalize("#", out _));
        // Contrast follows the relative-luminance ratio, so black on white gives 21 and a color
        // against itself gives 1, even when one side lacks the "#".
        Assert.Equal(21, ThemeColor.Contrast("#000000", "#FFFFFF"), 6);
        Assert.Equal(1, ThemeColor.Contrast("#123456", "123456"), 6);
        // Mixing black and white at 0.5 gives 127.5 per channel, which rounds to 128, hex 80. An
        // amount of 7 is held at 1, so the result is the second color.
        Assert.Equal("#808080", ThemeColor.Mix("#000000", "#FFFFFF", 0.5));
        Assert.Equal("#FFFFFF", ThemeColor.Mix("#000000", "#FFFFFF", 7));
        // ContrastingInk picks a dark ink for a light background and a light ink for a dark one.
        Assert.Equal("#0F172A", ThemeColor.ContrastingInk("#FFFFFF"));
        Assert.Equal("#F8FAFC", ThemeColor.ContrastingInk("#111827"));
        Assert.Throws<ArgumentException>(() => ThemeColor.Rgb("green"));
    }

    [Fact]
    public void CursorHideChord_accepts_one_key_with_modifiers()
    {
        // Key names are matched regardless of case and spaces and rewritten in a fixed spelling.
        // Space maps to virtual-key 0x20, and both the Win and Fn flags are set.
        Assert.True(CursorHideChord.TryParse("Win + fn + space", out var chord));
        Assert.Equal(("Win+Fn+Space", 0x20, true, true), (chord!.Text, chord.VirtualKey, chord.Windows, chord.UsesFn));
        // A chord needs exactly one non-modifier key, so no key, two keys, and F5 are each
        // refused.
        Assert.False(CursorHideChord.TryParse("Ctrl+Shift", out _));
        Assert.False(CursorHideChord.TryParse("Ctrl+A+B", out _));
        Assert.False(CursorHideChord.TryParse("Ctrl+F5", out _));
        // Parse never fails: empty text yields the default chord, and the empty piece in "alt++7"
        // is skipped.
        Assert.Equal("Ctrl+Shift+X", CursorHideChord.Parse("").Text);
        Assert.Equal("Alt+7", CursorHideChord.Parse("alt++7").Text);
    }

    [Fact]
    public void WindowSnap_parses_moves_within_the_grid_and_places_inside_the_area()
    {
        // Parsing ignores case and null gives TopRight. Moving left from TopLeft stays put, Down
        // from TopCenter lands on BottomCenter, and Up from BottomRight gives TopRight.
        Assert.Equal(SnapAnchor.BottomLeft, WindowSnap.Parse("bottomleft"));
        Assert.Equal(SnapAnchor.TopRight, WindowSnap.Parse(null));
        Assert.Equal(SnapAnchor.TopLeft, WindowSnap.Move(SnapAnchor.TopLeft, SnapDirection.Left));
        Assert.Equal(SnapAnchor.TopRight, WindowSnap.Move(SnapAnchor.TopCenter, SnapDirection.Right));
        Assert.Equal(SnapAnchor.BottomCenter, WindowSnap.Move(SnapAnchor.TopCenter, SnapDirection.Down));
        Assert.Equal(SnapAnchor.TopRight, WindowSnap.Move(SnapAnchor.BottomRight, SnapDirection.Up));

        // A TopRight placement keeps the window's top at the margin, y 10.
        Assert.Equal(new SnapPlacement(1290, 10), WindowSnap.Place(0, 0, 1920, 1080, 400, 300, SnapAnchor.TopRight, 10));
        // The 800-wide window in an area starting at x 100 ends with its right edge one margin
        // inside the area: 100 + 1920 - 800 - 10 = 1210. Its top sits at half the 1080 height plus
        // the margin, 550.
        Assert.Equal(new SnapPlacement(100 + 1920 - 800 - 10, 540 + 10), WindowSnap.Place(100, 0, 1920, 1080, 800, 300, SnapAnchor.BottomRight, 10));
        // A window larger than the whole area is placed at the area's origin.
        Assert.Equal(new SnapPlacement(0, 0), WindowSnap.Place(0, 0, 300, 200, 400, 300, SnapAnchor.BottomCenter, 10));
    }

    /// <summary>
    /// Stored values may be enum names in any case, legacy names such as AspNetCore, or display
    /// names. Unknown text like "42" and null both fall back to CoreTechnical.
    /// </summary>
    [Theory]
    [InlineData("backend", InterviewCategory.Backend)]
    [InlineData("AspNetCore", InterviewCategory.Backend)]
    [InlineData("System Design", InterviewCategory.SystemDesign)]
    [InlineData("42", InterviewCategory.CoreTechnical)]
    [InlineData(null, InterviewCategory.CoreTechnical)]
    public void CategoryCatalog_ParseStored_reads_names_legacy_names_and_display_names(string? stored, InterviewCategory expected)
    {
        Assert.Equal(expected, CategoryCatalog.ParseStored(stored).Category);
    }
}
