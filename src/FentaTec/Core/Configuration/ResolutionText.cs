using System.Globalization;

namespace FentaTec.Core.Configuration;

/// <summary>
/// The on-disk spelling of a graphics-mode size.
/// </summary>
/// <remarks>
/// The original graphics configuration pairs a width and a height with a space, as in "640 480".
/// Settings are read and written a line at a time, and <see cref="CommandTokenizer.Tokenize"/>
/// splits its tokens on whitespace, so that pairing would orphan the height on every save and
/// load round trip. Width and height are therefore joined with an "x" instead.
/// </remarks>
public static class ResolutionText
{
    public static string Format(int width, int height)
    {
        // Invariant formatting keeps digits plain, for example 640 and 480 give "640x480".
        return string.Create(CultureInfo.InvariantCulture, $"{width}x{height}");
    }

    public static bool TryParse(string? text, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // A lone number is an ambiguous square, so it is declined rather than guessed at.
        var parts = text.Trim().Split(['x', 'X', '*']);
        // NumberStyles.None rejects signs and spaces inside a part, and zero sizes are refused.
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || w <= 0 || h <= 0)
        {
            return false;
        }

        width = w;
        height = h;
        return true;
    }
}
