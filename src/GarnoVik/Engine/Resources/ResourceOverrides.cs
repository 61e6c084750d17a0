using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GarnoVik.Core;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Resources;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Ilff;

namespace GarnoVik.Engine.Resources;

/// <summary>
/// Asset overrides as an ordinary <see cref="IFileOverlay"/>.
/// Each layer supplies loose files and the members of the <c>.res</c>
/// archives under its root. The first enabled layer that carries a path wins it.
/// </summary>
public sealed class ResourceOverrides : IFileOverlay
{
    private const string LogCategory = "Overrides";

    /// <summary>The content root's subdirectory for overrides.</summary>
    public const string DirectoryName = "overrides";

    /// <summary>The extension of a packed override archive.</summary>
    public const string ArchiveExtension = ".res";

    private readonly IGarnoVikLogger _logger;

    /// <summary>Every configured layer, in precedence order.</summary>
    private readonly Layer[] _layers;

    private readonly Lock _gate = new();

    /// <summary>
    /// The merged set in force: normalized path to the candidate that wins it.
    /// Replaced wholesale on each rescan or layer toggle.
    /// </summary>
    private Dictionary<string, Candidate> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="layers">
    /// Every configured layer in precedence order (earlier winning), whether
    /// or not it is enabled or present.
    /// </param>
    /// <param name="logger"></param>
    public ResourceOverrides(
        IReadOnlyList<OverrideLayer> layers,
        IGarnoVikLogger? logger = null) {
        ArgumentNullException.ThrowIfNull(layers);
        _logger = logger ?? NullLogger.Instance;
        _layers = [.. layers.Select(layer => new Layer(
            id: layer.Id,
            name: layer.Name,
            root: string.IsNullOrWhiteSpace(layer.Root) ? null : Path.GetFullPath(layer.Root),
            enabled: layer.Enabled))];
    }

    /// <summary>How many paths the overrides in force supply.</summary>
    public int Count {
        get {
            lock (_gate) {
                return _files.Count;
            }
        }
    }

    /// <summary>Whether any layer, enabled or not, holds an override.</summary>
    public bool HasContent {
        get {
            lock (_gate) {
                // This counts indexed entries in every layer, including disabled ones, so it can
                // be true while Count is zero.
                return _layers.Any(layer => layer.Index.Count > 0);
            }
        }
    }

    /// <summary>When set, no override is supplied.</summary>
    public bool Bypassed { get; set; }

    /// <summary>Whether overrides are currently being supplied.</summary>
    public bool IsActive => !Bypassed && Count > 0;

    /// <summary>Every path in force.</summary>
    public IReadOnlyCollection<string> Paths {
        get {
            lock (_gate) {
                return _files.Keys.ToArray();
            }
        }
    }

    /// <summary>Every configured layer with what it holds and how much of it wins.</summary>
    public IReadOnlyList<LayerInfo> Layers {
        get {
            lock (_gate) {
                // Candidate.Layer is an index into _layers, so every entry in _files has a slot in
                // this array.
                var wins = new int[_layers.Length];
                foreach (var candidate in _files.Values) {
                    wins[candidate.Layer]++;
                }
                return [.. _layers.Select((layer, index) => new LayerInfo(
                    layer.Id, layer.Name, layer.Root, layer.Enabled, layer.Index.Count, wins[index]))];
            }
        }
    }

    /// <summary>
    /// Re-scan every layer's root and rebuild the set in force.
    /// </summary>
    /// <returns>What changed against the set in force before.</returns>
    public ScanResult Rescan() {
        // Scanning happens outside the lock so that reads are not held up by disk enumeration.
        // Only the swap of indexes and the merge run under the lock, so readers see either the old
        // set or the new one, never a partial one.
        var scanned = new Dictionary<string, Candidate>[_layers.Length];
        for (var index = 0; index < _layers.Length; index++) {
            scanned[index] = ScanLayer(index);
        }
        lock (_gate) {
            var previous = _files;
            for (var index = 0; index < _layers.Length; index++) {
                _layers[index].Index = scanned[index];
            }
            // Merge reads each layer's Enabled flag and Index, so it must run after every Index
            // has been replaced and while the lock is held.
            _files = Merge();
            return Compare(previous, _files);
        }
    }

    /// <summary>
    /// Set one layer active or inactive, by identity or by position (a 1-based integer).
    /// </summary>
    /// <param name="layer"></param>
    /// <param name="enabled"></param>
    /// <param name="result"></param>
    /// <returns>
    /// <see langword="true"/> if a layer matched, <see langword="false"/> if nothing matched.
    /// </returns>
    public bool SetEnabled(string layer, bool enabled, out ScanResult result) {
        ArgumentNullException.ThrowIfNull(layer);
        result = default;
        // Find runs outside the lock. This is sound because _layers is never reassigned after
        // construction.
        var index = Find(layer);
        if (index < 0) { return false; }

        lock (_gate) {
            // When nothing changes, the result reports the current total with zero differences and
            // skips the merge.
            if (_layers[index].Enabled == enabled) {
                result = new(_files.Count, 0, 0, 0);
                return true;
            }
            _layers[index].Enabled = enabled;
            var previous = _files;
            _files = Merge();
            result = Compare(previous, _files);
            return true;
        }
    }

    /// <summary>The index of the layer with the given identity or 1-based position, or -1.</summary>
    public int Find(string layer) {
        ArgumentNullException.ThrowIfNull(layer);

        foreach (var l in _layers.Select((value, index) => (value, index))) {
            if (String.Equals(l.value.Id, layer, StringComparison.OrdinalIgnoreCase)) {
                return l.index;
            }
        }

        // An identity match is checked first, so a layer whose Id is a number takes priority over
        // that number read as a position. For example, with three layers, "2" yields index 1,
        // while "0" and "4" yield -1.
        return Int32.TryParse(layer, out var number) && number >= 1 && number <= _layers.Length
            ? number - 1
            : -1;
    }

    /// <summary>The layer that supplies the path.</summary>
    /// <returns>
    /// -1 when nothing in force supplies it.
    /// </returns>
    public int LayerOf(string relativePath) {
        lock (_gate) {
            return _files.TryGetValue(relativePath, out var candidate) ? candidate.Layer : -1;
        }
    }

    /// <summary>
    /// Paths two or more enabled layers both contribute, sorted by path.
    /// </summary>
    public IReadOnlyList<Conflict> Conflicts() {
        var conflicts = new List<Conflict>();
        lock (_gate) {
            foreach (var (path, candidate) in _files) {
                List<int>? covered = null;
                // Only layers after the winner are searched, because Merge guarantees that no
                // enabled earlier layer holds the path.
                for (var index = candidate.Layer + 1; index < _layers.Length; index++) {
                    if (_layers[index].Enabled
                        && _layers[index].Index.ContainsKey(path)) {
                        (covered ??= []).Add(index);
                    }
                }
                if (covered is null) { continue; }
                conflicts.Add(new Conflict(path, candidate.Layer, covered));
            }
        }
        conflicts.Sort((left, right) =>
            StringComparer.OrdinalIgnoreCase.Compare(left.Path, right.Path));
        return conflicts;
    }

    /// <summary>
    /// Whether any layer, enabled or not, holds the path.
    /// </summary>
    public bool Has(string relativePath) {
        // An empty path is never a key, so it is answered without taking the lock.
        if (relativePath.Length == 0) { return false; }
        lock (_gate) {
            foreach (var layer in _layers) {
                if (layer.Index.ContainsKey(relativePath)) {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Whether an override is in force that would answer the relative read.
    /// </summary>
    public bool Supplies(string relativePath) {
        if (Bypassed || relativePath.Length == 0) { return false; }
        lock (_gate) {
            return _files.ContainsKey(relativePath);
        }
    }

    /// <summary>
    /// Whether a <i>loose</i> file at the relative path would be supplied.
    /// </summary>
    public bool HasFile(string relativePath) => LayerFile(relativePath) is not null;

    /// <summary>
    /// Read a loose override file from the first enabled layer that holds it.
    /// </summary>
    public bool TryReadFile(string relativePath, out ReadOnlyMemory<byte> data) {
        data = default;
        var path = LayerFile(relativePath);
        if (path is null) { return false; }
        try {
            data = File.ReadAllBytes(path);
            return true;
        } catch (Exception ie) when (ie is IOException or UnauthorizedAccessException) {
            _logger.Warning(LogCategory, $"Override '{path}' could not be read: {ie.Message}");
            return false;
        }
    }

    public IEnumerable<string> EnumerateFiles(string relativeDirectory, string searchPattern)
        => LayerEntries(relativeDirectory, directory => Directory.EnumerateFiles(directory, searchPattern));

    public IEnumerable<string> EnumerateDirectories(string relativeDirectory)
        => LayerEntries(relativeDirectory, Directory.EnumerateDirectories);

    public bool TryRead(string relativePath, out ReadOnlyMemory<byte> data) => TryRead(relativePath, out data, out _);

    /// <summary>Read the winning override of the relative path, if one is in force.</summary>
    public bool TryRead(string relativePath, out ReadOnlyMemory<byte> data, out string stamp) {
        data = default;
        stamp = string.Empty;
        if (Bypassed || relativePath.Length == 0) { return false; }
        Candidate found;
        lock (_gate) {
            if (!_files.TryGetValue(relativePath, out found)) {
                return false;
            }
        }
        // The file is read outside the lock from the candidate captured above. A concurrent rescan
        // can replace _files, but this read still uses the snapshot taken at lookup time.
        try {
            byte[] bytes;
            // An offset of -1 marks a loose file, which is read whole. Any other value locates an
            // archive member, whose Length bytes are read starting at Offset. ReadExactly throws
            // EndOfStreamException, and not IOException, if the archive has shrunk since it was
            // indexed.
            if (found.Offset < 0) {
                bytes = File.ReadAllBytes(found.Path);
            } else {
                bytes = new byte[found.Length];
                using var stream = File.OpenRead(found.Path);
                stream.Position = found.Offset;
                stream.ReadExactly(bytes);
            }
            data = bytes;
            stamp = Stamp(found);
            return true;
        } catch (Exception ie) when (ie is IOException or UnauthorizedAccessException) {
            _logger.Warning(LogCategory, $"Override '{relativePath}' could not be read: {ie.Message}");
            return false;
        }
    }

    /// <summary>
    /// String identity of what a read of the candidate would deliver: a
    /// 64-bit hash of its path, offset, length and write time.
    /// </summary>
    private static string Stamp(Candidate candidate) {
        // Upper-casing the path makes the stamp ignore case differences, matching the
        // case-insensitive comparers used for every path key here. Invariant culture keeps the
        // offset, length and ticks formatted the same on every machine.
        var text = string.Create(CultureInfo.InvariantCulture,
            $"{candidate.Path.ToUpperInvariant()}|{candidate.Offset}|{candidate.Length}|{candidate.Written.Ticks}");
        // Worked number: the hash starts from this offset basis, and each UTF-8 byte is XORed in
        // and then multiplied by the prime. An override that is rewritten in place changes its
        // write time, so it yields a new stamp even when its path, offset and length stay the
        // same.
        var hash = 0xCBF29CE484222325UL; // FNV-1a, 64-bit.
        foreach (byte ch in Encoding.UTF8.GetBytes(text)) {
            unchecked { hash ^= ch; hash *= 0x100000001B3UL; }
        }
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The roots of the enabled layers, in precedence order; none while bypassed.
    /// </summary>
    private IEnumerable<string> RootsInForce() {
        // While bypassed, no loose file or directory entry is served, matching how TryRead and
        // Supplies behave.
        if (Bypassed) { yield break; }
        foreach (var layer in _layers) {
            if (!layer.Enabled) { continue; }
            var root = layer.Root;
            if(root is null) { continue; }
            yield return root;
        }
    }

    /// <summary>
    /// The path of the enabled layer holding the named loose file, if any.
    /// A path that resolves outside the layer's root is refused.
    /// </summary>
    private string? LayerFile(string relativePath) {
        if (relativePath.Length == 0) { return null; }
        var roots = RootsInForce();
        foreach (var root in roots) {
            var candidate = Path.Combine(root, relativePath);
            // The prefix test rejects relative paths containing ".." or rooted paths that leave
            // the root. Path.Combine discards the root entirely when relativePath is rooted, so
            // this test is what refuses it.
            if (File.Exists(candidate) && IsWithin(root, Path.GetFullPath(candidate))) {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the full path is the root itself or lies beneath it.
    /// </summary>
    private static bool IsWithin(string root, string full) {
        if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) { return true; }
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One directory's entries across the enabled layers, merged and sorted.
    /// </summary>
    private List<string> LayerEntries(string relativeDirectory, Func<string, IEnumerable<string>> list) {
        var entries = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in RootsInForce()) {
            var directoryFull = Path.Combine(root, relativeDirectory);
            // This applies the same containment rule to directories. A directory that is missing
            // or lies outside the root is skipped for that layer.
            if (!Directory.Exists(directoryFull) || !IsWithin(root, Path.GetFullPath(directoryFull))) {
                continue;
            }
            foreach (var path in list.Invoke(directoryFull)) {
                // Entries are returned relative to their own layer root and normalized. The
                // SortedSet collapses names present in several layers into one entry.
                entries.Add(ResourcePath.Normalize(Path.GetRelativePath(root, path)));
            }
        }
        return entries.ToList();
    }

    private Dictionary<string, Candidate> ScanLayer(int layer) {
        var index = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        var root = _layers[layer].Root;
        if (root is null || !Directory.Exists(root)) {
            return index;
        }
        var archives = new List<(string relative, string path)>();
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) {
            var relative = ResourcePath.Normalize(Path.GetRelativePath(root, path));
            // A file that normalizes to an empty relative path is not indexed.
            if (relative.Length == 0) { continue; }
            if (relative.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase)) {
                archives.Add((relative, path));
                continue;
            }
            FileInfo info;
            try {
                info = new FileInfo(path);
            } catch (IOException) {
                continue;
            }
            // A loose file gets the default Offset of -1. Where two files normalize to the same
            // relative path, whichever the enumeration returns first wins.
            index.TryAdd(relative, new Candidate(path, info.Length, info.LastWriteTimeUtc) { Layer = layer });
        }
        // Loose files are indexed before any archive, and TryAdd keeps the first entry. Within a
        // layer, a loose file therefore beats an archive member of the same name, and archives in
        // ordinal-ignore-case path order beat later ones.
        foreach (var (relative, path) in archives.OrderBy(pair => pair.relative, StringComparer.OrdinalIgnoreCase)) {
            IndexArchive(index, layer, relative, path);
        }
        return index;
    }

    /// <summary>
    /// Adds one archive's file members to the layer's index.
    /// </summary>
    /// <remarks>
    /// An archive that will not read is skipped and the rest still count.
    /// </remarks>
    private void IndexArchive(
        Dictionary<string, Candidate> index,
        int layer, string archive, string path) {
        FileInfo info;
        IReadOnlyList<IresIndex.Located> members;
        try {
            info = new FileInfo(path);
            using var stream = File.OpenRead(path);
            members = IresIndex.Read(stream);
        } catch (Exception ie) when (ie is IOException or UnauthorizedAccessException or IlffFormatException) {
            _logger.Warning(LogCategory, $"Override archive '{path}' could not be read: {ie.Message}");
            return;
        }

        var registered = 0;
        foreach (var member in members) {
            // Only file members are overrides.
            if (member.Kind != IresEntryKind.File) { continue; }
            var name = OverridePath.For(archive, member.Name);
            // An empty name means the member is not supplied at all.
            if (name.Length == 0) { continue; }
            // TryAdd leaves any entry already present, such as a loose file or an earlier
            // archive's member, in place. Only newly added names are counted in the log.
            if (index.TryAdd(name, new Candidate(path, member.Length, info.LastWriteTimeUtc) {
                Offset = member.Offset, Layer = layer })) {
                registered++;
            }
        }

        _logger.Information(LogCategory, $"'{_layers[layer].Name}': '{archive}' contributes {registered} override(s).");
    }

    /// <summary>
    /// The enabled layers' entries merged, the earliest layer winning each path.
    /// </summary>
    private Dictionary<string, Candidate> Merge() {
        var merged = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in _layers) {
            if (!layer.Enabled) { continue; }
            foreach (var (path, candidate) in layer.Index) {
                // Layers are walked in precedence order, so TryAdd keeps the earliest enabled
                // layer's candidate for each path.
                merged.TryAdd(path, candidate);
            }
        }
        return merged;
    }

    private static ScanResult Compare(Dictionary<string, Candidate> previous, Dictionary<string, Candidate> next) {
        var added = 0;
        var changed = 0;
        foreach (var (path, candidate) in next) {
            if (!previous.TryGetValue(path, out var before)) {
                added++;
            } else if (before != candidate) {
                changed++;
            }
        }
        var removed = previous.Keys.Count(path => !next.ContainsKey(path));
        return new ScanResult(next.Count, added, removed, changed);
    }


    /// <summary>
    /// What a re-index found, against the overrides already in force.
    /// </summary>
    /// <param name="Total">What is in force afterwards.</param>
    /// <param name="Added">How many names are in force that were not before.</param>
    /// <param name="Removed">How many are no longer in force.</param>
    /// <param name="Changed">How many are supplied by a different candidate under the same name.</param>
    public readonly record struct ScanResult(int Total, int Added, int Removed, int Changed)
    {
        /// <summary>Whether the set of overrides differs from what was in force.</summary>
        public bool Moved => Added > 0 || Removed > 0 || Changed > 0;

        /// <inheritdoc/>
        public override string ToString() => $"{Total} override(s); {Added} new, {Changed} changed, {Removed} gone";
    }

    /// <summary>One configured layer, its identity, and what it supplies right now.</summary>
    /// <param name="Id">The layer's identity.</param>
    /// <param name="Name">The layer's display name.</param>
    /// <param name="Root">The layer's root, or <see langword="null"/> when none is configured.</param>
    /// <param name="Enabled">Whether it is contributing at all.</param>
    /// <param name="Files">How many paths its root holds.</param>
    /// <param name="Wins">How many of those it supplies in the set in force.</param>
    public readonly record struct LayerInfo(string Id, string Name, string Root, bool Enabled, int Files, int Wins);

    /// <summary>
    /// A path more than one enabled layer supplies.
    /// </summary>
    /// <param name="Path">The path the layers supply.</param>
    /// <param name="Winner">The layer that wins it.</param>
    /// <param name="Covered">The enabled layers behind it, in precedence order.</param>
    public sealed record Conflict(string Path, int Winner, IReadOnlyList<int> Covered);

    /// <summary>
    /// Where an override's bytes live: a loose file, or an archive member at
    /// <see cref="Offset"/> (-1 for a loose file).
    /// </summary>
    private readonly record struct Candidate(string Path, long Length, DateTime Written) {
        public long Offset { get; init; } = -1;
        public int Layer { get; init; }
    }

    private sealed class Layer {
        public Layer(string id, string name, string? root, bool enabled) {
            Id = id;
            Name = name;
            Root = root;
            Enabled = enabled;
            Index = new(StringComparer.OrdinalIgnoreCase);
        }

        public string Id { get; }
        public string Name { get; }
        public string? Root { get; }
        public bool Enabled { get; set; }
        /// <summary>Normalized relative path to candidate for every member the layer holds.</summary>
        public Dictionary<string, Candidate> Index { get; set; }
    }
}
