using System;
using System.Collections.Generic;

namespace FentaTec.Formats.World;

/// <summary>One model entry in a host .dat archive/model index.</summary>
/// <param name="Model">The model path exactly as stored in the index.</param>
/// <param name="Textures">The loose texture bundle names used by this model.</param>
public readonly record struct DatEntry(string Model, IReadOnlyList<string> Textures)
{
    /// <inheritdoc />
    public override string ToString() => $"{Model} ({Textures.Count} textures)";
}

/// <summary>A host .dat archive/model index. This is not the on-disk OIVP container.</summary>
public sealed class DatIndex
{
    /// <summary>
    /// Construction goes only through Parse, which wraps the array read-only so callers cannot
    /// change entries.
    /// </summary>
    private DatIndex(IReadOnlyList<DatEntry> entries) => Entries = entries;

    /// <summary>The complete host model index, in file order.</summary>
    public IReadOnlyList<DatEntry> Entries { get; }

    /// <summary>Parses a host model index from UTF-8 text.</summary>
    /// <param name="text">The complete index text.</param>
    /// <returns>The parsed model index.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    /// <exception cref="PackFormatException">The text is not a valid model index.</exception>
    public static DatIndex Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Blank lines and lines starting with "***" are dropped before counting, so they never
        // count as entries or texture names.
        var lines = new List<string>();
        foreach (string raw in text.Split('\n'))
        {
            // Trimming '\r' lets files with CRLF line endings parse the same as LF files.
            string line = raw.Trim('\r', ' ', '\t');
            if (line.Length == 0 || line.StartsWith("***", StringComparison.Ordinal)) continue;
            lines.Add(line);
        }
        // The first remaining line must be a non-negative count; a count of zero gives an empty
        // index, and any lines after the declared entries are ignored.
        if (lines.Count == 0 || !int.TryParse(lines[0], out int count) || count < 0)
            throw new PackFormatException("A .dat index starts with an entry count.");

        var entries = new DatEntry[count];
        int cursor = 1;
        for (int i = 0; i < count; i++)
        {
            // Each entry needs at least two more lines, the model path and its texture count, so
            // cursor + 1 must still be a valid index.
            if (cursor + 1 >= lines.Count) throw new PackFormatException($"The .dat index ended after {i} of {count} entries.");
            string model = lines[cursor++];
            if (!int.TryParse(lines[cursor++], out int textureCount) || textureCount < 0)
                throw new PackFormatException($"Entry '{model}' is not followed by a texture count.");
            // Checked before allocating, e.g. cursor 5 with 3 textures needs at least 8 lines, so
            // a huge declared count fails here instead of reading past the end.
            if (cursor + textureCount > lines.Count)
                throw new PackFormatException($"Entry '{model}' declares {textureCount} textures but the file ended.");
            var textures = new string[textureCount];
            for (int t = 0; t < textureCount; t++) textures[t] = lines[cursor++];
            entries[i] = new DatEntry(model, textures);
        }
        return new DatIndex(new System.Collections.ObjectModel.ReadOnlyCollection<DatEntry>(entries));
    }

    /// <inheritdoc />
    public override string ToString() => $".dat index, {Entries.Count} entries";
}
