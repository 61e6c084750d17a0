namespace FentaTec.Formats.Ilff;

using System;
using System.Text;

/// <summary>One named entry of an <see cref="IresArchive"/>.</summary>
/// <remarks>The data borrow the archive's buffer; they are not copied.</remarks>
public sealed class IresEntry
{
    internal IresEntry(string name, IresEntryKind kind, ReadOnlyMemory<byte> data)
    {
        this.Name = name;
        this.Kind = kind;
        this.Data = data;
    }

    /// <summary>The normalized resource path.</summary>
    public string Name { get; }

    /// <summary>Which body chunk the data came from.</summary>
    public IresEntryKind Kind { get; }

    /// <summary>The raw payload bytes. Decompression or further format extraction is a consumer's job.</summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>Decodes text entries, such as INI files and context-string tables.</summary>
    /// <remarks>
    ///   Latin-1 rather than UTF-8, so that any byte decodes rather than aborting the load.
    /// </remarks>
    public string AsText()
    {
        // Text stops at the first NUL; an entry without one decodes in full.
        ReadOnlySpan<byte> span = this.Data.Span;
        int terminator = span.IndexOf((byte)0);
        return Encoding.Latin1.GetString(terminator < 0 ? span : span[..terminator]);
    }

    /// <summary>Describes the entry.</summary>
    public override string ToString() => $"{this.Name} [{this.Kind}] {this.Data.Length} bytes";
}
