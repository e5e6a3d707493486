using System.Text;

namespace SELVOTEC.Core.Utilities;

/// <summary>
/// Measures text in display columns: East Asian wide and full-width characters take two columns,
/// every other character one.
/// </summary>
public static class DisplayWidthUtility
{
    public static int Measure(string text)
    {
        var width = 0;
        foreach (var rune in (text ?? string.Empty).EnumerateRunes())
        {
            width += GetRuneWidth(rune);
        }

        return width;
    }

    /// <summary>
    /// Keeps the longest prefix that fits in the width; a wide character that would overflow is
    /// dropped whole.
    /// </summary>
    public static string TruncateToWidth(string text, int width, out bool truncated)
    {
        var builder = new StringBuilder();
        var used = 0;
        truncated = false;
        foreach (var rune in (text ?? string.Empty).EnumerateRunes())
        {
            var runeWidth = GetRuneWidth(rune);
            if (used + runeWidth > width)
            {
                truncated = true;
                break;
            }

            builder.Append(rune.ToString());
            used += runeWidth;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Appends spaces until the text takes the width.
    /// </summary>
    public static string PadToWidth(string text, int width, out bool padded)
    {
        var value = text ?? string.Empty;
        var missing = width - Measure(value);
        padded = missing > 0;
        return padded ? value + new string(' ', missing) : value;
    }

    private static int GetRuneWidth(Rune rune)
    {
        var value = rune.Value;
        var wide = (value >= 0x1100 && value <= 0x115F) ||
            (value >= 0x2E80 && value <= 0x303E) ||
            (value >= 0x3041 && value <= 0x33FF) ||
            (value >= 0x3400 && value <= 0x4DBF) ||
            (value >= 0x4E00 && value <= 0x9FFF) ||
            (value >= 0xA000 && value <= 0xA4CF) ||
            (value >= 0xAC00 && value <= 0xD7A3) ||
            (value >= 0xF900 && value <= 0xFAFF) ||
            (value >= 0xFE30 && value <= 0xFE4F) ||
            (value >= 0xFF00 && value <= 0xFF60) ||
            (value >= 0xFFE0 && value <= 0xFFE6) ||
            (value >= 0x1F300 && value <= 0x1F64F) ||
            (value >= 0x1F900 && value <= 0x1F9FF) ||
            (value >= 0x20000 && value <= 0x3FFFD);
        return wide ? 2 : 1;
    }
}
