using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Resources;
using GarnoVik.Formats.Ilff;
using GarnoVik.Formats.Legacy;
using GarnoVik.Engine.Vfs;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Engine.Resources;

/// <summary>
/// Decodes resource files and keeps every piece addressable by name, like <c>igeResLoadData</c> /
/// <c>_ResourceManager</c>.
///
/// A resource file is an IFF <c>FORM ires</c>; <c>igeResLoadData</c> walks its chunks and, for every
/// <c>bdy</c>/<c>pth</c>/<c>con</c> chunk, registers the chunk under its <i>name continuation</i>, returning
/// the first one -- the archive's root resource.
///
/// Registration isn't a dumb dictionary: when a root is registered it overlays (or replaces) the entry, which
/// is how archives override bodies of the same name, and <c>igeResFreeData</c> can then take the whole
/// subtree back out.
/// </summary>
public sealed class ResourceRegistry
{
    /// <summary>
    /// Only this registry reads through it; the Overrides setter also pushes the overlay onto it,
    /// so both consult the same overrides.
    /// </summary>
    private readonly VirtualFileSystem _fileSystem;
    private readonly Dictionary<string, ResourceEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The shipped bytes of each archive entry, kept from the first registration so a re-apply can
    /// restore them after an override is removed.
    /// </summary>
    private readonly Dictionary<string, ReadOnlyMemory<byte>> _shipped = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names serving override bytes right now; each one has a matching stamp in _stamps, and
    /// MarkOverridden and MarkShipped keep the two in step.
    /// </summary>
    private readonly HashSet<string> _overridden = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _stamps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only by ReapplyOverrides and cleared at its start, so it always describes the most
    /// recent pass.
    /// </summary>
    private readonly List<string> _lastReapplied = new();
    private readonly IGarnoVikLogger _logger;

    /// <summary>
    /// The override overlay consulted before the shipped bytes. Assigning it hands the overlay to the file
    /// system as well.
    /// </summary>
    public ResourceOverrides? Overrides
    {
        get => _overrides;
        set
        {
            _overrides = value;
            // The file system needs the same overlay, or a lookup through it would read shipped
            // files while the registry serves overrides.
            _fileSystem.Overlay = value;
        }
    }
    private ResourceOverrides? _overrides;

    private const string LogCategory = "Resources";

    /// <summary>Initializes a new instance of the ResourceRegistry class.</summary>
    public ResourceRegistry(VirtualFileSystem fileSystem, IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);

        _fileSystem = fileSystem;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The file system nothing but this registry may read through.</summary>
    public VirtualFileSystem FileSystem => _fileSystem;

    /// <summary>How many resources are overridden rather than shipped.</summary>
    public int OverriddenCount => _overridden.Count;

    /// <summary>What the last re-apply changed.</summary>
    public IReadOnlyList<string> LastReapplied => _lastReapplied;

    /// <summary>Whether the named resource is currently serving an override rather than its shipped bytes.</summary>
    public bool IsOverridden(string name) => _overridden.Contains(ResourcePath.Normalize(name));

    /// <summary>The revision an overridden resource was last taken from.</summary>
    public string? OverrideStamp(string name) =>
        _stamps.TryGetValue(ResourcePath.Normalize(name), out var stamp) ? stamp : null;

    /// <summary>The number of decoded entries currently registered.</summary>
    public int Count => _entries.Count;

    /// <summary>Every registered entry.</summary>
    public IReadOnlyCollection<ResourceEntry> Entries => _entries.Values;

    /// <summary>
    /// Decodes a file's bytes and registers its contents, returning the entry that represents the file's root.
    /// A resource file registers its whole subtree under the resource's own name; anything else registers a
    /// single <see cref="ResourceKind.RawFile"/> under <paramref name="name"/>.
    /// </summary>
    public ResourceEntry Register(string name, ReadOnlyMemory<byte> data, bool replaceExisting = false)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Every key is normalized first, so names that differ only in separators or case land on
        // one entry.
        var key = ResourcePath.Normalize(name);

        if (IlffContainer.IsIlff(data.Span))
        {
            // A malformed container becomes an EngineFatalException carrying the resource name
            // rather than a raw format error.
            var container = ReadContainer(key, data);
            if (container.FormType == IlffTags.Ires)
                return RegisterArchive(key, data, container, replaceExisting);

            // An IFF file that isn't a resource archive -- keep the whole thing as a blob.
            return Add(key, ResourceKind.RawFile, data, parent: null, replaceExisting);
        }

        // Files without the IFF envelope may still be a flat `ires` archive.
        if (FlatResourceArchive.IsFlatArchive(data.Span))
            return RegisterFlatArchive(key, data, replaceExisting);

        // Neither IFF nor a flat archive, so the bytes are kept whole as a single raw file.
        return Add(key, ResourceKind.RawFile, data, parent: null, replaceExisting);
    }

    /// <summary>Looks up a registered entry by name.</summary>
    public bool TryGetEntry(string name, [NotNullWhen(true)] out ResourceEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _entries.TryGetValue(ResourcePath.Normalize(name), out entry);
    }

    /// <summary>
    /// Returns a resource's bytes, resolving the name through the file system the way the engine resolves paths,
    /// then decoding archived files on demand exactly as the engine registers them.
    /// </summary>
    public bool TryLoad(string name, out ReadOnlyMemory<byte> data)
    {
        // Try the exact key first, then every candidate the file system would resolve the name to.
        if (TryGetEntry(name, out var entry))
        {
            data = entry.Data;
            return true;
        }

        // Reached only when the exact name isn't registered; candidates are tried in the file
        // system's order and the first one that yields bytes wins.
        foreach (var candidate in _fileSystem.ResolveCandidates(name))
        {
            // An override is the file the package ships instead, and it wins over a candidate already decoded;
            // replaceExisting is what lets the override take its place.
            if (Overrides is { IsActive: true } overlay
                && overlay.TryRead(OverridePath.For(candidate), out var overridden, out var stamp))
            {
                // It registers as a root with no parent, so ReapplyOverrides later drops it if its
                // override remains, and the next load reads it again.
                Add(ResourcePath.Normalize(candidate), ResourceKind.Body, overridden, parent: null, replaceExisting: true);
                MarkOverridden(ResourcePath.Normalize(candidate), stamp!);
                data = overridden;
                return true;
            }

            // The name itself already missed above, so only a different candidate is worth another
            // lookup.
            if (!candidate.Equals(name, StringComparison.OrdinalIgnoreCase) && TryGetEntry(candidate, out entry))
            {
                data = entry.Data;
                return true;
            }

            if (_fileSystem.TryOpenRead(candidate, out var stream))
            {
                byte[] rawBytes;
                using (stream)
                    rawBytes = VirtualFileSystem.ReadToEnd(stream);

                _logger.Debug(LogCategory, $"Loaded '{candidate}' from disk ({rawBytes.Length} bytes).");

                // Registering a file that turns out to be an archive also registers all its
                // entries; the root's bytes are what is returned.
                data = Register(candidate, rawBytes).Data;
                return true;
            }
        }

        data = default;
        return false;
    }

    /// <summary>The bytes of a resource, throwing when it can't be found.</summary>
    public ReadOnlyMemory<byte> Load(string name)
    {
        if (!TryLoad(name, out var data))
            throw new EngineFatalException("Couldn't load resource: " + name);

        return data;
    }

    /// <summary>
    /// Removes a registered entry and any entries that were exploded out of it. Mirrors
    /// <c>igeResFreeData</c>: name a root and its whole subtree goes with it.
    /// </summary>
    public bool Free(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var key = ResourcePath.Normalize(name);

        // Only direct children are removed: an entry whose parent is itself a child stays
        // registered.
        if (!_entries.Remove(key))
            return false;

        var orphaned = new List<string>();
        // The children are collected first, because removing from a dictionary while enumerating
        // it throws.
        foreach (var entry in _entries.Values)
            if (key.Equals(entry.Parent, StringComparison.OrdinalIgnoreCase))
                orphaned.Add(entry.Name);

        foreach (var child in orphaned)
            _entries.Remove(child);

        _logger.Debug(LogCategory, $"Freed '{key}' and {orphaned.Count} exploded entries.");
        return true;
    }

    /// <summary>Clears every registered entry, for a full runtime shutdown.</summary>
    public void Clear()
    {
        _entries.Clear();
        _shipped.Clear();
        _overridden.Clear();
        _stamps.Clear();
    }

    /// <summary>
    /// Registers an archive root, then every one of its entries, each substituted through the override overlay.
    /// </summary>
    private ResourceEntry RegisterArchive(string key, ReadOnlyMemory<byte> data, IlffContainer container, bool replaceExisting)
    {
        IresArchive archive;
        try
        {
            archive = IresArchive.FromContainer(container);
        }
        catch (IlffFormatException exception)
        {
            throw new EngineFatalException($"Error in resource file: '{key}'", exception);
        }

        // The root is added before its entries, so each entry can name it as its parent.
        var root = Add(key, ResourceKind.Container, data, parent: null, replaceExisting);

        foreach (var entry in archive.Entries)
        {
            if (replaceExisting || !_entries.ContainsKey(entry.Name))
                _shipped.Remove(ResourcePath.Normalize(entry.Name));
            Add(entry.Name, ToResourceKind(entry.Kind), Substitute(key, entry.Name, entry.Data), parent: key, replaceExisting);
        }

        _logger.Debug(LogCategory, $"Registered archive '{key}' with {archive.Entries.Count} entries.");
        return root;
    }

    /// <summary>
    /// The flat archive layout without the IFF envelope: every entry a plain named body, substituted through
    /// the same override overlay as the IFF envelope's entries.
    /// </summary>
    private ResourceEntry RegisterFlatArchive(string key, ReadOnlyMemory<byte> data, bool replaceExisting)
    {
        FlatResourceArchive archive;
        try
        {
            archive = FlatResourceArchive.Read(data);
        }
        catch (FlatResourceFormatException exception)
        {
            throw new EngineFatalException($"Error in resource file: '{key}'", exception);
        }

        var root = Add(key, ResourceKind.Container, data, parent: null, replaceExisting);

        foreach (var entry in archive.Entries)
        {
            if (replaceExisting || !_entries.ContainsKey(entry.Name))
                _shipped.Remove(ResourcePath.Normalize(entry.Name));
            Add(entry.Name, ResourceKind.Body, Substitute(key, entry.Name, entry.Data), parent: key, replaceExisting);
        }

        _logger.Debug(LogCategory, $"Registered flat archive '{key}' with {archive.Entries.Count} entries.");
        return root;
    }

    private static IlffContainer ReadContainer(string key, ReadOnlyMemory<byte> data)
    {
        try
        {
            return IlffContainer.Read(data);
        }
        catch (IlffFormatException exception)
        {
            throw new EngineFatalException($"Error in resource file: '{key}'", exception);
        }
    }

    /// <summary>
    /// Any kind other than body or path, such as a con chunk, maps to a context string.
    /// </summary>
    private static ResourceKind ToResourceKind(IresEntryKind kind) => kind switch
    {
        IresEntryKind.Body => ResourceKind.Body,
        IresEntryKind.Path => ResourceKind.Path,
        _ => ResourceKind.ContextString
    };

    /// <summary>
    /// Where the resource comes from: the override wins when there is one, stamped with the revision it came
    /// from; the shipped bytes otherwise.
    /// </summary>
    /// <remarks>
    /// The shipped body is remembered before any substitution, so a re-apply of the overrides can put the
    /// original back.
    /// </remarks>
    private ReadOnlyMemory<byte> Substitute(string archiveName, string entryName, ReadOnlyMemory<byte> shipped)
    {
        var key = ResourcePath.Normalize(entryName);
        // TryAdd keeps the shipped bytes already remembered; registration forgets them first for
        // an entry it replaces or registers anew.
        _shipped.TryAdd(key, shipped);

        var overlay = Overrides;
        // With no overlay, or an inactive one, the shipped bytes are served unchanged.
        if (overlay is not { IsActive: true })
            return shipped;

        var relative = OverridePath.For(archiveName, entryName);
        if (!overlay.TryRead(relative, out var overridden, out var stamp))
            return shipped;

        // The stamp is assumed to be non-null whenever TryRead succeeds.
        MarkOverridden(key, stamp!);

        _logger.Debug(LogCategory, $"'{key}' is overridden by '{relative}'.");
        return overridden;
    }

    /// <summary>
    /// Brings what the resources serve into line with the overrides installed now, in both directions: an
    /// override installed since a body was registered is taken, one removed since is put back to the shipped
    /// bytes. A root with an override is dropped so that the next load reads it afresh. Returns the number of
    /// entries it changed.
    /// </summary>
    public int ReapplyOverrides()
    {
        var changed = 0;
        _lastReapplied.Clear();

        // The loop works on a snapshot, because the body writes to and removes from _entries.
        foreach (var entry in _entries.Values.ToList())
        {
            if (entry.Parent == null)
            {
                // Unlike entries, roots are dropped without checking IsActive, so that the next
                // TryLoad reads the root again through the overlay.
                if (IsOverridden(entry.Name) || (Overrides is { } rootOverlay && rootOverlay.Has(OverridePath.For(entry.Name))))
                {
                    _entries.Remove(entry.Name);
                    MarkShipped(ResourcePath.Normalize(entry.Name));
                    _lastReapplied.Add(entry.Name);
                    changed++;
                }

                continue;
            }

            // Whether the override serves the body is re-read on every pass -- a body keeps it as long as one
            // is in place, and falls back to what shipped the moment it isn't.
            if (!_shipped.TryGetValue(entry.Name, out var shipped))
                continue;

            var bytes = shipped;
            string? stamp = null;
            var overlay = Overrides;
            if (overlay is { IsActive: true } && overlay.TryRead(OverridePath.For(entry.Parent, entry.Name), out var overridden, out var revision))
            {
                bytes = overridden;
                stamp = revision;
            }

            // A body already serving exactly what's asked for is left alone, so a re-apply that changes nothing
            // costs a compare per body rather than a registration of each of them.
            if (bytes.Length == entry.Data.Length && bytes.Span.SequenceEqual(entry.Data.Span))
            {
                // The serving override may still be a different revision with the same bytes; the body is
                // already those bytes, so only its stamp is corrected.
                if (stamp != null
                    && _overridden.Contains(entry.Name)
                    && !string.Equals(OverrideStamp(entry.Name), stamp, StringComparison.Ordinal))
                {
                    _stamps[entry.Name] = stamp;
                }

                continue;
            }

            // A new entry is built rather than edited, keeping the kind and parent and changing
            // only the bytes.
            _entries[entry.Name] = new ResourceEntry(entry.Name, entry.Kind, bytes, entry.Parent);
            _lastReapplied.Add(entry.Name);
            changed++;

            // An override byte-identical to what shipped counts as shipped, so IsOverridden
            // reports only real differences.
            if (stamp == null || bytes.Span.SequenceEqual(shipped.Span))
                MarkShipped(entry.Name);
            else
                MarkOverridden(entry.Name, stamp);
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

    private ResourceEntry Add(string name, ResourceKind kind, ReadOnlyMemory<byte> data, string? parent, bool replaceExisting = false)
    {
        var entry = new ResourceEntry(name, kind, data, parent);

        if (replaceExisting)
        {
            _entries[name] = entry;
            return entry;
        }

        // Without replaceExisting the first registration wins; the existing entry, not the new
        // one, is returned to the caller.
        if (!_entries.TryAdd(name, entry))
        {
            _logger.Warning(LogCategory, $"Resource '{name}' is already registered; keeping the first registration.");
            return _entries[name];
        }

        return entry;
    }
}
