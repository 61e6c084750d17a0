using System.Globalization;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Rendering;

/// <summary>
/// A 3D colour-grading lookup table, read from a .CUBE file.
///
/// A file that will not read is a warning and no table, never a
/// failure.
/// </summary>
public sealed class ColourLookupTable
{
    /// <summary>
    /// Tags every warning and notice this type writes, so a log filter can pick out the grade
    /// loader's lines.
    /// </summary>
    private const string LogCategory = "Grade";

    /// <summary>
    /// The largest table read. A user's asset is not trusted to be the
    /// size its header declares, so anything past this is refused
    /// rather than allocated.
    /// </summary>
    public const int MaxSize = 64;

    /// <summary>
    /// The smallest table read. A 3D LUT smaller than two entries has
    /// nothing to interpolate between.
    /// </summary>
    public const int MinSize = 2;

    private readonly float[] _entries;

    private ColourLookupTable(string name, int size, float[] entries)
    {
        Name = name;
        Size = size;
        _entries = entries;
    }

    /// <summary>
    /// Where the table came from, for a diagnostic to name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The declared LUT_3D_SIZE.
    /// </summary>
    public int Size { get; }

    /// <summary>
    /// The entries, blue slowest, then green, then red, each an RGB
    /// triple in 0..1.
    /// </summary>
    public ReadOnlySpan<float> Entries => _entries;

    /// <summary>
    /// The table that maps every colour to itself, for a frame whose
    /// grade asset is missing and a test's known input.
    /// </summary>
    public static ColourLookupTable Identity(int size = 32)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(size, MinSize);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(size, MaxSize);

        // Three floats per entry: a size of 32 gives 32 × 32 × 32 × 3 = 98,304 floats.
        var entries = new float[size * size * size * 3];
        // Spaces the entries so the last one lands exactly on 1; size 2 gives a step of 1, so each
        // channel is only 0 or 1.
        float step = 1f / (size - 1);
        int index = 0;

        for (int b = 0; b < size; b++)
        {
            for (int g = 0; g < size; g++)
            {
                // Red runs innermost, so the entries come out blue slowest as Entries documents.
                for (int r = 0; r < size; r++)
                {
                    entries[index++] = r * step;
                    entries[index++] = g * step;
                    entries[index++] = b * step;
                }
            }
        }

        return new ColourLookupTable("identity", size, entries);
    }

    /// <summary>
    /// Reads a .CUBE file, or null when there is none to read.
    /// </summary>
    public static ColourLookupTable? Load(string path, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(path);

        var log = logger ?? NullLogger.Instance;

        // A missing file is no table with no warning; only a file that exists and fails to read is
        // logged.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // A file's name without its extension becomes the table's name in every later warning.
            return Parse(Path.GetFileNameWithoutExtension(path), File.ReadAllLines(path), log);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warning(LogCategory, $"Could not read the colour table '{path}': {ex.Message}");

            return null;
        }
    }

    /// <summary>
    /// Parses a colour table's lines.
    /// </summary>
    public static ColourLookupTable? Parse(string name, IReadOnlyList<string> lines, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(lines);

        var log = logger ?? NullLogger.Instance;

        var size = -1;
        float[]? entries = null;
        var written = 0;

        foreach (var raw in lines)
        {
            // Trimming both ends lets indented and CRLF-ended lines read the same as plain ones.
            var line = raw.AsSpan().Trim();

            if (line.IsEmpty || line[0] == '#')
            {
                continue;
            }

            // The header is matched without regard to case; a second LUT_3D_SIZE line replaces the
            // array, so entries read before it are dropped.
            if (line.StartsWith("LUT_3D_SIZE".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                if (!TryReadSize(line, out size))
                {
                    log.Warning(LogCategory, $"The colour table '{name}' declares an unusable LUT_3D_SIZE.");

                    return null;
                }

                // The size was already held to 2..64 by TryReadSize, so this is at most 64³ × 3 =
                // 786,432 floats.
                entries = new float[size * size * size * 3];

                continue;
            }

            if (line.StartsWith("LUT_1D_SIZE".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                log.Warning(LogCategory, $"The colour table '{name}' is a 1D LUT; only 3D tables are read.");

                return null;
            }

            // Only a line that starts like a number is taken as an entry; any other keyword line
            // is passed over without a check.
            if (!char.IsAsciiDigit(line[0]) && line[0] != '-' && line[0] != '+' && line[0] != '.')
            {
                // TITLE, DOMAIN_MIN, DOMAIN_MAX and metadata lines.
                continue;
            }

            if (entries is null)
            {
                log.Warning(LogCategory, $"The colour table '{name}' has entries before its LUT_3D_SIZE.");

                return null;
            }

            // Refused before parsing, so an overlong file never writes past the declared table.
            if (written + 3 > entries.Length)
            {
                log.Warning(LogCategory, $"The colour table '{name}' holds more entries than its declared size of {size}.");

                return null;
            }

            if (!TryReadTriple(line, entries.AsSpan(written, 3)))
            {
                log.Warning(LogCategory, $"The colour table '{name}' has a line that is not three numbers.");

                return null;
            }

            written += 3;
        }

        if (entries is null)
        {
            log.Warning(LogCategory, $"The colour table '{name}' never declared a LUT_3D_SIZE.");

            return null;
        }

        // A short table is refused rather than padded, so every returned table is complete.
        if (written != entries.Length)
        {
            log.Warning(LogCategory, $"The colour table '{name}' declared {size}³ = {entries.Length / 3} entries and held {written / 3}.");

            return null;
        }

        log.Information(LogCategory, $"Colour table '{name}' loaded, {size}³.");

        return new ColourLookupTable(name, size, entries);
    }

    private static bool TryReadSize(ReadOnlySpan<char> line, out int size)
    {
        size = -1;
        // The size is whatever follows the first space; a tab between keyword and value is not
        // accepted.
        var space = line.IndexOf(' ');

        if (space < 0 || !int.TryParse(line[(space + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
        {
            return false;
        }

        // A size that parses but lies outside MinSize..MaxSize fails the same way as one that does
        // not parse.
        return size is >= MinSize and <= MaxSize;
    }

    private static bool TryReadTriple(ReadOnlySpan<char> line, Span<float> triple)
    {
        int count = 0;

        foreach (var range in line.Split(' '))
        {
            var token = line[range].Trim();

            if (token.IsEmpty)
            {
                continue;
            }

            // A fourth number on the line fails the whole line rather than being ignored.
            if (count == 3 || !float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return false;
            }

            // A table is 0..1 by definition; an overshoot is clamped
            // rather than refused.
            triple[count++] = Math.Clamp(value, 0f, 1f);
        }

        return count == 3;
    }
}
