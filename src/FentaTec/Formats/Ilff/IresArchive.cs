namespace FentaTec.Formats.Ilff;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using FentaTec.Core;

/// <summary>The name-prefixed resource archive.</summary>
/// <remarks>
///   <para>Every entry pairs a <c>NAME</c> chunk with the body chunk that follows it.</para>
/// </remarks>
public sealed class IresArchive
{
    private readonly Dictionary<string, IresEntry> _byName;

    private IresArchive(IlffContainer container, IReadOnlyList<IresEntry> entries, Dictionary<string, IresEntry> byName)
    {
        this.Container = container;
        this.Entries = entries;
        this._byName = byName;
    }

    /// <summary>The archive's container.</summary>
    public IlffContainer Container { get; }

    /// <summary>Every entry, in file order. A name is not necessarily unique.</summary>
    public IReadOnlyList<IresEntry> Entries { get; }

    /// <summary>Parses the archive from its container buffer.</summary>
    /// <param name="data">A buffer whose first bytes are the container magic.</param>
    /// <exception cref="IlffFormatException">The buffer is not a valid <c>IRES</c> container.</exception>
    public static IresArchive Read(ReadOnlyMemory<byte> data) => FromContainer(IlffContainer.Read(data));

    /// <summary>Indexes an already-parsed container.</summary>
    /// <param name="container">A container whose <see cref="IlffContainer.FormType"/> is <c>IRES</c>.</param>
    /// <exception cref="IlffFormatException">The container is not an <c>IRES</c> archive, or an entry is malformed.</exception>
    public static IresArchive FromContainer(IlffContainer container)
    {
        ArgumentNullException.ThrowIfNull(container);
        if (container.FormType != IlffTags.Ires)
        {
            throw new IlffFormatException($"Expected an IRES archive, found form type '{container.FormType}'.");
        }

        List<IresEntry> entries = new();
        CollectEntries(container, entries);

        // Names are looked up case-insensitively, so names that differ only in case collide and
        // only the first one is kept.
        Dictionary<string, IresEntry> byName = new(entries.Count, StringComparer.OrdinalIgnoreCase);

        // The first entry with a given name is the one found by name.
        foreach (IresEntry entry in entries)
        {
            // TryAdd keeps the first entry under a duplicate name; later ones stay only in
            // Entries.
            byName.TryAdd(entry.Name, entry);
        }

        return new IresArchive(container, new ReadOnlyCollection<IresEntry>(entries), byName);
    }

    /// <summary>Finds an entry by its internal resource path.</summary>
    /// <param name="name">The resource path; it is normalized before the lookup.</param>
    public bool TryGetEntry(string name, [NotNullWhen(true)] out IresEntry? entry) =>
        this._byName.TryGetValue(ResourcePath.Normalize(name), out entry);

    /// <summary>
    ///   Finds the first body entry whose resource path ends in the given file name.
    /// </summary>
    public IresEntry? FindBody(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        foreach (IresEntry entry in this.Entries)
        {
            // The match runs against the normalized name, so Path.GetFileName sees whatever
            // separator ResourcePath.Normalize leaves in place.
            if (entry.Kind == IresEntryKind.Body && Path.GetFileName(entry.Name).Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>Describes the archive.</summary>
    public override string ToString() => $"IRES archive, {this.Entries.Count} entries, {this.Container.Size} bytes";

    /// <summary>
    ///   Returns a copy of the archive with selected body entries replaced, without rebuilding the
    ///   rest of the archive.
    /// </summary>
    /// <param name="replacement">
    ///   Returns the replacement bytes for a body entry, or <see langword="null"/> to keep the
    ///   original. Path and context-string entries are never offered here.
    /// </param>
    public IresArchive WithBodies(Func<IresEntry, ReadOnlyMemory<byte>?> replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);

        List<IresEntry> entries = new(this.Entries.Count);
        bool changed = false;
        foreach (IresEntry entry in this.Entries)
        {
            if (entry.Kind == IresEntryKind.Body && replacement(entry) is { } data)
            {
                entries.Add(new IresEntry(entry.Name, entry.Kind, data));
                changed = true;
            }
            else
            {
                entries.Add(entry);
            }
        }

        // When nothing is replaced, the same instance is returned and no new index is built.
        if (!changed)
        {
            return this;
        }

        Dictionary<string, IresEntry> byName = new(entries.Count, StringComparer.OrdinalIgnoreCase);
        foreach (IresEntry entry in entries)
        {
            byName.TryAdd(entry.Name, entry);
        }

        // The new archive keeps the old Container, so the container's bytes no longer match the
        // replaced bodies.
        return new IresArchive(this.Container, new ReadOnlyCollection<IresEntry>(entries), byName);
    }

    private static void CollectEntries(IlffContainer container, List<IresEntry> entries)
    {
        // A NAME applies to every following body chunk until the next NAME; it carries no further
        // than the nested archive it appears in.
        string? currentName = null;

        foreach (IlffChunk chunk in container.Chunks)
        {
            if (chunk.Id == IlffTags.Name)
            {
                currentName = ResourcePath.Normalize(DecodeName(chunk));
            }
            else if (chunk.Id == IlffTags.Body)
            {
                entries.Add(CreateEntry(currentName, IresEntryKind.Body, chunk));
            }
            else if (chunk.Id == IlffTags.Path)
            {
                entries.Add(CreateEntry(currentName, IresEntryKind.Path, chunk));
            }
            else if (chunk.Id == IlffTags.Cstr)
            {
                entries.Add(CreateEntry(currentName, IresEntryKind.ContextString, chunk));
            }
            else if (chunk.IsContainer && chunk.AsContainer() is { FormType: var formType } inner && formType == IlffTags.Ires)
            {
                // A nested archive carries its own NAME/BODY pairs. Recursing keeps such an entry
                // reachable instead of silently dropping it.
                CollectEntries(inner, entries);
            }

            // Any other chunk is skipped without being decoded.
        }
    }

    /// <summary>
    /// A body before any NAME has no path, so the archive is rejected instead of inventing one.
    /// </summary>
    private static IresEntry CreateEntry(string? currentName, IresEntryKind kind, IlffChunk chunk)
    {
        if (currentName is null)
        {
            throw new IlffFormatException($"Chunk '{chunk.Id}' at offset {chunk.OffsetInParent} appears before any NAME chunk.");
        }

        // The entry keeps only the payload and so borrows the container's buffer.
        return new IresEntry(currentName, kind, chunk.Payload);
    }

    private static string DecodeName(IlffChunk chunk)
    {
        // The payload is the resource path, up to the first NUL if there is one. Bytes are not
        // assumed to be UTF-8: decoding leniently keeps the archive readable rather than throwing
        // on unexpected bytes.
        ReadOnlySpan<byte> span = chunk.Payload.Span;
        int terminator = span.IndexOf((byte)0);
        return Encoding.Latin1.GetString(terminator < 0 ? span : span[..terminator]);
    }
}
