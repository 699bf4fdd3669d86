/*
 * Parses a text chord such as "ctrl + shift + x" into modifier flags plus one key code, and
 * renders it back in a fixed form. TryParse splits on '+', sets a flag for each modifier name and
 * passes every other token to TryKey, which yields the key code. KeyName reverses that mapping for
 * Text. Parse never fails, because unparseable input falls back to DefaultText. Instances cannot
 * be changed and are only built through TryParse.
 */
namespace InterviewPractice.Core.Services;

using System.Collections.Generic;

/// <summary>Small shared parser for the global cursor-hide chord used by the app surfaces.</summary>
public sealed class CursorHideChord {
    public bool Control { get; }
    public bool Shift { get; }
    public bool Alt { get; }
    public bool Windows { get; }
    public bool UsesFn { get; }
    public int VirtualKey { get; }

    /// <summary>
    /// Modifiers are emitted in a fixed order whatever the input order, so "shift+CTRL+x" renders
    /// as "Ctrl+Shift+X".
    /// </summary>
    public string Text {
        get {
            var parts = new List<string>();
            if (Control) parts.Add("Ctrl");
            if (Shift) parts.Add("Shift");
            if (Alt) parts.Add("Alt");
            if (Windows) parts.Add("Win");
            if (UsesFn) parts.Add("Fn");
            parts.Add(KeyName(VirtualKey));
            return string.Join("+", parts);
        }
    }

    public static CursorHideChord Parse(string? text)
        => TryParse(text, out var chord) ? chord! : Parse(DefaultText);

    public static bool TryParse(string? text, out CursorHideChord? chord) {
        chord = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var control = false;
        var shift = false;
        var alt = false;
        var windows = false;
        var fn = false;
        int? virtualKey = null;
        // TrimEntries together with RemoveEmptyEntries drops blank pieces, so "Ctrl++X" and " Ctrl
        // + X " both yield Ctrl and X.
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts) {
            // Modifier names match ignoring case, and a repeated modifier is accepted.
            if (Is(part, "ctrl", "control")) control = true;
            else if (Is(part, "shift")) shift = true;
            else if (Is(part, "alt")) alt = true;
            else if (Is(part, "win", "windows")) windows = true;
            else if (Is(part, "fn")) fn = true;
            else {
                // Only one non-modifier key is allowed, so a second key or an unknown token
                // rejects the whole chord, as with "Ctrl+A+B".
                if (virtualKey is not null || !TryKey(part, out var parsedKey)) return false;
                virtualKey = parsedKey;
            }
        }
        // A chord made only of modifiers, such as "Ctrl+Shift", is rejected.
        if (virtualKey is null) return false;
        chord = new CursorHideChord(control, shift, alt, windows, fn, virtualKey.Value);
        return true;
    }

    private CursorHideChord(bool control, bool shift, bool alt, bool windows, bool fn, int virtualKey) {
        Control = control;
        Shift = shift;
        Alt = alt;
        Windows = windows;
        UsesFn = fn;
        VirtualKey = virtualKey;
    }

    private static bool Is(string value, params string[] names) {
        foreach (var name in names)
            if (value.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// A single letter or digit maps to its upper-case character code ("x" becomes 'X' = 88), and
    /// any other single character fails. Longer tokens must be one of the named keys below, so "F1"
    /// fails.
    /// </summary>
    private static bool TryKey(string token, out int virtualKey) {
        virtualKey = 0;
        if (token.Length == 1) {
            var upper = char.ToUpperInvariant(token[0]);
            if ((upper is >= 'A' and <= 'Z') || (upper is >= '0' and <= '9')) {
                virtualKey = upper;
                return true;
            }
            return false;
        }
        if (token.Equals("space", StringComparison.OrdinalIgnoreCase)) { virtualKey = 0x20; return true; }
        if (token.Equals("enter", StringComparison.OrdinalIgnoreCase) || token.Equals("return", StringComparison.OrdinalIgnoreCase)) { virtualKey = 0x0D; return true; }
        if (token.Equals("tab", StringComparison.OrdinalIgnoreCase)) { virtualKey = 0x09; return true; }
        if (token.Equals("esc", StringComparison.OrdinalIgnoreCase) || token.Equals("escape", StringComparison.OrdinalIgnoreCase)) { virtualKey = 0x1B; return true; }
        return false;
    }

    private static string KeyName(int virtualKey) => virtualKey switch {
        >= 'A' and <= 'Z' => ((char)virtualKey).ToString(),
        >= '0' and <= '9' => ((char)virtualKey).ToString(),
        0x20 => "Space",
        0x0D => "Enter",
        0x09 => "Tab",
        0x1B => "Esc",
        _ => "X"
    };

    public const string DefaultText = "Ctrl+Shift+X";
}
