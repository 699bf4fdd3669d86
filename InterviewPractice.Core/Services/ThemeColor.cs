/*
 * Parses, converts and blends hex colors for theming. TryNormalize turns input into canonical
 * #RRGGBB form, and every method taking a color string goes through it via Rgb, so bad input makes
 * them throw ArgumentException. RelativeLuminance and Contrast apply the sRGB relative-luminance
 * and contrast-ratio formulas, and ContrastingInk uses luminance to pick dark or light text.
 */
using System.Globalization;

namespace InterviewPractice.Core.Services;

public static class ThemeColor
{
    public static bool TryNormalize(string value, out string hex)
    {
        hex = "";
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Surrounding whitespace and a single leading '#' are dropped, so " #abc " becomes "abc".
        var hexadecimal = value.Trim();
        if (hexadecimal.StartsWith('#'))
        {
            hexadecimal = hexadecimal[1..];
        }

        // Only 3 or 6 hex digits pass, so "##abc" fails because its second '#' is not a hex digit.
        if ((hexadecimal.Length != 3 && hexadecimal.Length != 6)
            || hexadecimal.Any(character => !Uri.IsHexDigit(character)))
        {
            return false;
        }

        if (hexadecimal.Length == 3)
        {
            // Shorthand doubles each digit: "abc" becomes "aabbcc", and uppercasing then gives
            // "#AABBCC".
            hexadecimal = string.Concat(hexadecimal.Select(character => $"{character}{character}"));
        }

        hex = "#" + hexadecimal.ToUpperInvariant();
        return true;
    }

    public static (byte Red, byte Green, byte Blue) Rgb(string hex)
    {
        if (!TryNormalize(hex, out var normalized))
        {
            throw new ArgumentException("A color must be a hex value such as #112233.", nameof(hex));
        }

        // The normalized value is always '#' plus six digits, so the slices 1..3, 3..5 and 5..7
        // are the red, green and blue pairs.
        return (
            byte.Parse(normalized[1..3], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized[3..5], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(normalized[5..7], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    public static double RelativeLuminance(string hex)
    {
        var (red, green, blue) = Rgb(hex);
        return 0.2126 * Channel(red) + 0.7152 * Channel(green) + 0.0722 * Channel(blue);
    }

    public static double Contrast(string first, string second)
    {
        var firstLuminance = RelativeLuminance(first);
        var secondLuminance = RelativeLuminance(second);
        var highest = Math.Max(firstLuminance, secondLuminance);
        var lowest = Math.Min(firstLuminance, secondLuminance);
        // The 0.05 offset keeps the ratio finite for black, and the ratio runs from 1 for equal
        // colors to 21 for black against white (1.05 / 0.05).
        return (highest + 0.05) / (lowest + 0.05);
    }

    public static string ContrastingInk(string background)
    {
        // White has luminance 1 and gets #0F172A, while black has luminance 0 and gets #F8FAFC.
        return RelativeLuminance(background) > 0.4 ? "#0F172A" : "#F8FAFC";
    }

    public static string Mix(string start, string end, double amount)
    {
        // Clamping keeps the result between the two colors: 0 returns start and 1 returns end.
        amount = Math.Clamp(amount, 0, 1);
        var (startRed, startGreen, startBlue) = Rgb(start);
        var (endRed, endGreen, endBlue) = Rgb(end);
        return Form(
            Mix(startRed, endRed, amount),
            Mix(startGreen, endGreen, amount),
            Mix(startBlue, endBlue, amount));
    }

    public static string Form(byte red, byte green, byte blue)
    {
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    private static byte Mix(byte from, byte to, double amount)
    {
        // Interpolates one channel with rounding: from 0 to 255 at 0.5 gives 127.5, which
        // Math.Round's default round-half-to-even makes 128.
        return (byte)Math.Round(from + (to - from) * amount);
    }

    private static double Channel(byte value)
    {
        var channel = value / 255d;
        // Removes the sRGB gamma: small values are scaled linearly and the rest follow the power
        // curve.
        return channel <= 0.03928
            ? channel / 12.92
            : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }
}
