using System.Diagnostics.CodeAnalysis;
using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Legacy;

namespace FentaTec.Engine.Resources;

/// <summary>
/// Keys are normalized resource paths compared case-insensitively, so the entry table, shipped
/// bytes, override set and stamps must always be looked up with a normalized name.
/// </summary>
public sealed class ResourceRegistry
{
    private const string LogCategory = "Resources";

    private readonly VirtualFileSystem _fileSystem;
    private readonly IFentaTecLogger _logger;
    private ResourceOverrides? _overrides;
    private readonly Dictionary<string, ResourceEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    // The shipped bytes of each archive entry, kept so an override can be taken away again.
    private readonly Dictionary<string, ReadOnlyMemory<byte>> _shipped = new(StringComparer.OrdinalIgnoreCase);

    // Which registered entries came off the override directory, and which build they came off.
    private readonly HashSet<string> _overridden = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept in step with _overridden by MarkOverridden and MarkShipped; a name has a stamp here
    /// only while it is in that set.
    /// </summary>
    private readonly Dictionary<string, string> _stamps = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _lastReapplied = [];

    public ResourceRegistry(VirtualFileSystem fileSystem, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        _fileSystem = fileSystem;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    ///     The override overlay, consulted before the archives. <see langword="null"/> when there
    ///     isn't one.
    /// </summary>
    /// <remarks>
    ///     Setting it also routes file lookup in the <see cref="VirtualFileSystem"/> through the overlay.
    /// </remarks>
    public ResourceOverrides? Overrides
    {
        get => _overrides;
        set
        {
            _overrides = value;
            // The file system's overlay is set alongside, so a null value also takes it off the
            // file system.
            _fileSystem.Overlay = value;
        }
    }

    /// <summary>The mounted file system the registry loads from.</summary>
    public VirtualFileSystem FileSystem => _fileSystem;

    public int OverriddenCount => _overridden.Count;

    /// <summary>The entries whose bytes the last <see cref="ReapplyOverrides"/> changed.</summary>
    public IReadOnlyList<string> LastReapplied => _lastReapplied;

    /// <summary>Whether the bytes behind <paramref name="name"/> come off the override directory rather than a packed archive.</summary>
    public bool IsOverridden(string name) => _overridden.Contains(ResourcePath.Normalize(name));

    /// <summary>The build an override's bytes were stamped with, per <see cref="ResourceOverrides.TryRead"/> — or <see langword="null"/>.</summary>
    public string? OverrideStamp(string name) => _stamps.TryGetValue(ResourcePath.Normalize(name), out string? stamp) ? stamp : null;

    public int Count => _entries.Count;

    /// <summary>Every registered resource.</summary>
    public IReadOnlyCollection<ResourceEntry> Entries => _entries.Values;

    /// <summary>Registers <paramref name="name"/>, optionally replacing an existing registration.</summary>
    /// <remarks>
    ///     An IRES archive or a flat (headerless) archive is registered together with every entry it
    ///     holds; anything else is registered as a single raw file.
    /// </remarks>
    public ResourceEntry Register(string name, ReadOnlyMemory<byte> data, bool replaceExisting = false)
    {
        ArgumentNullException.ThrowIfNull(name);
        string key = ResourcePath.Normalize(name);

        // An ILFF file that isn't an IRES archive is registered whole as a raw file, with none of
        // its contents exploded.
        if (IlffContainer.IsIlff(data.Span))
        {
            IlffContainer container = ReadContainer(key, data);
            return container.FormType == IlffTags.Ires
                ? RegisterArchive(key, data, container, replaceExisting)
                : Add(key, ResourceKind.RawFile, data, null, replaceExisting);
        }

        if (FlatResourceArchive.IsFlatArchive(data.Span))
        {
            return RegisterFlatArchive(key, data, replaceExisting);
        }

        return Add(key, ResourceKind.RawFile, data, null, replaceExisting);
    }

    public bool TryGetEntry(string name, [NotNullWhen(true)] out ResourceEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _entries.TryGetValue(ResourcePath.Normalize(name), out entry);
    }

    /// <summary>
    ///     Returns the bytes of resource <paramref name="name"/>, loading it from the virtual
    ///     file system (and registering the result) on a miss.
    /// </summary>
    /// <remarks>
    ///     Each candidate the file system resolves the name to is tried in turn: first the override
    ///     directory, then an existing registration under that candidate, then the file on disk.
    /// </remarks>
    public bool TryLoad(string name, out ReadOnlyMemory<byte> data)
    {
        if (TryGetEntry(name, out ResourceEntry? entry))
        {
            data = entry.Data;
            return true;
        }

        // The direct lookup above already missed for the name itself, so later steps only retry
        // the registry for other candidates.
        foreach (string candidate in _fileSystem.ResolveCandidates(name))
        {
            // The override directory wins; its bytes are registered as a body under the candidate.
            ResourceOverrides? overrides = Overrides;
            if (overrides is { IsActive: true } &&
                overrides.TryRead(OverridePath.For(candidate), out ReadOnlyMemory<byte> overridden, out string stamp))
            {
                // Registered as a body with no parent, so ReapplyOverrides treats it as top-level
                // and drops it when an override exists, and Free removes it alone.
                Add(ResourcePath.Normalize(candidate), ResourceKind.Body, overridden, null, replaceExisting: true);
                MarkOverridden(ResourcePath.Normalize(candidate), stamp);
                data = overridden;
                return true;
            }

            // Skips the candidate that equals the requested name, since that lookup already failed
            // above.
            if (!candidate.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                TryGetEntry(candidate, out entry))
            {
                data = entry.Data;
                return true;
            }

            if (_fileSystem.TryOpenRead(candidate, out Stream? stream))
            {
                byte[] bytes;
                using (stream)
                {
                    bytes = VirtualFileSystem.ReadToEnd(stream);
                }

                _logger.Debug(LogCategory, $"Loaded '{candidate}' from disk ({bytes.Length} bytes).");

                // Registering may explode an archive into its entries; the returned data is the
                // whole file's bytes either way.
                data = Register(candidate, bytes).Data;
                return true;
            }
        }

        data = default;
        return false;
    }

    /// <summary>Returns the bytes of resource <paramref name="name"/>, or throws.</summary>
    public ReadOnlyMemory<byte> Load(string name)
    {
        if (!TryLoad(name, out ReadOnlyMemory<byte> data))
        {
            throw new EngineFatalException("Couldn't load resource: " + name);
        }

        return data;
    }

    /// <summary>Unregisters a resource together with every entry registered under it.</summary>
    /// <remarks>
    ///     Entries an archive registers carry <see cref="ResourceEntry.Parent"/>, so freeing the archive
    ///     also removes its contents.
    /// </remarks>
    /// <returns><see langword="false"/> when nothing was registered under the name.</returns>
    public bool Free(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        string key = ResourcePath.Normalize(name);
        // A name that was never registered leaves child entries alone, even if some still name it
        // as parent.
        if (!_entries.Remove(key))
        {
            return false;
        }

        // Children are collected first because removing from a dictionary while enumerating it
        // throws.
        List<string> removed = [];
        foreach (ResourceEntry entry in _entries.Values)
        {
            if (key.Equals(entry.Parent, StringComparison.OrdinalIgnoreCase))
            {
                removed.Add(entry.Name);
            }
        }

        foreach (string child in removed)
        {
            _entries.Remove(child);
        }

        _logger.Debug(LogCategory, $"Freed '{key}' and {removed.Count} exploded entries.");
        return true;
    }

    /// <summary>Forgets everything registered.</summary>
    public void Clear()
    {
        _entries.Clear();
        _shipped.Clear();
        _overridden.Clear();
        _stamps.Clear();
    }

    // --- Registration internals ----------------------------------------------------

    private ResourceEntry RegisterArchive(string key, ReadOnlyMemory<byte> data, IlffContainer container,
        bool replaceExisting)
    {
        IresArchive archive;
        try
        {
            archive = IresArchive.FromContainer(container);
        }
        catch (IlffFormatException ex)
        {
            throw new EngineFatalException("Error in resource file: '" + key + "'", ex);
        }

        // The archive is added before its children, so a duplicate archive name keeps the first
        // registration but its children are still added or replaced.
        ResourceEntry archiveEntry = Add(key, ResourceKind.Container, data, null, replaceExisting);

        foreach (IresEntry child in archive.Entries)
        {
            // Children are registered under their own names, not prefixed with the archive's, so
            // two archives with the same entry name collide and the first wins unless replacing.
            if (replaceExisting || !_entries.ContainsKey(child.Name))
            {
                _shipped.Remove(ResourcePath.Normalize(child.Name));
            }

            Add(child.Name, ToResourceKind(child.Kind), Substitute(key, child.Name, child.Data), key, replaceExisting);
        }

        _logger.Debug(LogCategory, $"Registered archive '{key}' with {archive.Entries.Count} entries.");

        return archiveEntry;
    }

    private ResourceEntry RegisterFlatArchive(string key, ReadOnlyMemory<byte> data, bool replaceExisting)
    {
        FlatResourceArchive archive;
        try
        {
            archive = FlatResourceArchive.Read(data);
        }
        catch (FlatResourceFormatException ex)
        {
            throw new EngineFatalException("Error in resource file: '" + key + "'", ex);
        }

        ResourceEntry archiveEntry = Add(key, ResourceKind.Container, data, null, replaceExisting);

        foreach (FlatResourceEntry child in archive.Entries)
        {
            if (replaceExisting || !_entries.ContainsKey(child.Name))
            {
                _shipped.Remove(ResourcePath.Normalize(child.Name));
            }

            Add(child.Name, ResourceKind.Body, Substitute(key, child.Name, child.Data), key, replaceExisting);
        }

        _logger.Debug(LogCategory, $"Registered flat archive '{key}' with {archive.Entries.Count} entries.");

        return archiveEntry;
    }

    private static IlffContainer ReadContainer(string key, ReadOnlyMemory<byte> data)
    {
        try
        {
            return IlffContainer.Read(data);
        }
        catch (IlffFormatException ex)
        {
            throw new EngineFatalException("Error in resource file: '" + key + "'", ex);
        }
    }

    private static ResourceKind ToResourceKind(IresEntryKind kind) => kind switch
    {
        IresEntryKind.Body => ResourceKind.Body,
        IresEntryKind.Path => ResourceKind.Path,
        _ => ResourceKind.ContextString
    };

    /// <summary>
    ///     The bytes an archive entry registers with — the override directory's, when
    ///     <paramref name="archiveName"/>'s <paramref name="entryName"/> has one.
    /// </summary>
    private ReadOnlyMemory<byte> Substitute(string archiveName, string entryName, ReadOnlyMemory<byte> shipped)
    {
        string normalized = ResourcePath.Normalize(entryName);
        // Remembered even with no override on offer, so that taking one away later has the
        // shipped bytes to put back.
        _shipped.TryAdd(normalized, shipped);

        ResourceOverrides? overrides = Overrides;
        if (overrides is null or { IsActive: false })
        {
            return shipped;
        }

        // The override path is built from both the archive and entry names, unlike the single-name
        // path TryLoad uses for loose files.
        string overridePath = OverridePath.For(archiveName, entryName);
        if (!overrides.TryRead(overridePath, out ReadOnlyMemory<byte> overridden, out string stamp))
        {
            return shipped;
        }

        MarkOverridden(normalized, stamp);
        _logger.Debug(LogCategory, $"'{normalized}' is overridden by '{overridePath}'.");
        return overridden;
    }

    /// <summary>
    ///     Reads the override directory again over everything registered.
    /// </summary>
    /// <remarks>
    ///     <para>A top-level entry that has an override of its own is dropped. Every archive entry
    ///     takes the override's bytes when there is one, or goes back to its shipped bytes when there
    ///     isn't.</para>
    ///     <para>Changed entries are replaced rather than mutated, so anyone still holding the old
    ///     <see cref="ResourceEntry"/> keeps the bytes it was handed.</para>
    ///     <para>Returns the number of entries that changed; their names are in
    ///     <see cref="LastReapplied"/>.</para>
    /// </remarks>
    public int ReapplyOverrides()
    {
        int changed = 0;
        _lastReapplied.Clear();
        // Enumerates a copy because entries are removed or replaced inside the loop.
        foreach (ResourceEntry entry in _entries.Values.ToList())
        {
            if (entry.Parent is null)
            {
                // Dropping the entry makes the next TryLoad miss and reread it, which picks up the
                // override's bytes, or the shipped file's once the override is gone; this check
                // does not look at IsActive.
                if (IsOverridden(entry.Name) || Overrides?.Has(OverridePath.For(entry.Name)) is true)
                {
                    _entries.Remove(entry.Name);
                    MarkShipped(entry.Name);
                    _lastReapplied.Add(entry.Name);
                    changed++;
                }

                continue;
            }

            // Entries without remembered shipped bytes cannot be reverted, so they are left as
            // they are.
            if (!_shipped.TryGetValue(entry.Name, out ReadOnlyMemory<byte> shipped))
            {
                continue;
            }

            string overridePath = OverridePath.For(entry.Parent, entry.Name);
            ReadOnlyMemory<byte> chosen = shipped;
            string? stamp = null;
            // An inactive overlay counts as no override, so every archive entry goes back to its
            // shipped bytes.
            if (Overrides is { IsActive: true } overrides && overrides.TryRead(overridePath, out ReadOnlyMemory<byte> overridden, out string read))
            {
                chosen = overridden;
                stamp = read;
            }

            // Unchanged bytes keep the entry; an overridden entry still takes the new stamp.
            if (chosen.Length == entry.Data.Length &&
                chosen.Span.SequenceEqual(entry.Data.Span) &&
                (stamp is null || !_overridden.Contains(entry.Name)))
            {
                continue;
            }

            // Reached with equal bytes only when a stamp was read and the entry was already
            // overridden, so stamp is non-null and only the stamp is refreshed.
            if (chosen.Length == entry.Data.Length && chosen.Span.SequenceEqual(entry.Data.Span))
            {
                _stamps[entry.Name] = stamp!;
            }
            else
            {
                _entries[entry.Name] = new ResourceEntry(entry.Name, entry.Kind, chosen, entry.Parent);
                _lastReapplied.Add(entry.Name);
                changed++;
                // An override whose bytes match the shipped ones is recorded as shipped, so it
                // never counts as overridden.
                if (stamp is null || chosen.Span.SequenceEqual(shipped.Span))
                {
                    MarkShipped(entry.Name);
                }
                else
                {
                    MarkOverridden(entry.Name, stamp);
                }
            }
        }

        return changed;
    }

    private void MarkOverridden(string name, string stamp)
    {
        _overridden.Add(name);
        _stamps[name] = stamp;
    }

    private void MarkShipped(string name)
    {
        _overridden.Remove(name);
        _stamps.Remove(name);
    }

    private ResourceEntry Add(string name, ResourceKind kind, ReadOnlyMemory<byte> data, string? parent,
        bool replaceExisting = false)
    {
        ResourceEntry entry = new(name, kind, data, parent);
        if (replaceExisting)
        {
            _entries[name] = entry;
            return entry;
        }

        // Without replacement the first registration wins and is what callers get back, not the
        // new entry.
        if (!_entries.TryAdd(name, entry))
        {
            _logger.Warning(LogCategory, $"Resource '{name}' is already registered; keeping the first registration.");
            return _entries[name];
        }

        return entry;
    }
}
