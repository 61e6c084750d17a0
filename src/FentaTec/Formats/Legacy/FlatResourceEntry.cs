namespace FentaTec.Formats.Legacy;

using System;

/// <summary>One entry of a flat (RESOURCE) archive.</summary>
/// <remarks>The data borrow the archive's buffer; they are not copied.</remarks>
public sealed class FlatResourceEntry
{
    /// <summary>
    /// The data are a slice of the buffer given to FlatResourceArchive.Read, so that buffer must
    /// stay unchanged while entries are used.
    /// </summary>
    internal FlatResourceEntry(string name, ReadOnlyMemory<byte> data)
    {
        this.Name = name;
        this.Data = data;
    }

    /// <summary>The normalized entry name.</summary>
    public string Name { get; }

    /// <summary>The payload bytes.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Describes the entry.</summary>
    public override string ToString() => $"{this.Name} {this.Data.Length} bytes";
}
