using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Ilff;

namespace FentaTec.Engine.Resources;

/// <summary>
/// The override directories the game's own files are played from.
/// </summary>
/// <remarks>
/// <para>
/// A mod is not required to pack anything. Any file placed under the override directory is served in
/// place of the install's copy of that resource: loose files as they appear, and files inside a
/// <c>.res</c> archive by their <see cref="FentaTec.Core.Resources.OverridePath">derived resource
/// path</see>.
/// </para>
/// <para>
/// Precedence follows the game, then the mod:
/// </para>
/// <list type="number">
///   <item>the install's own files — always the lowest, so a mod never damages the game it loaded
///   over;</item>
///   <item>each override layer, in load order, so the <b>last mod mounted wins on a shared
///   file</b>.</item>
/// </list>
/// </remarks>
public sealed class ResourceOverrides : IFileOverlay
{
    /// <summary>"The files on loan."</summary>
    public const string DirectoryName = "overrides";

    const string LogCategory = "Overrides";

    /// <summary>The form a mod is most often distributed in.</summary>
    public const string ArchiveExtension = ".res";

    readonly IFentaTecLogger _logger;
    readonly Lock _gate = new();

    // Order is precedence: earlier layers win, and a mounted layer goes first (the last
    // mod mounted wins). The array is replaced rather than edited so that a read which has taken it
    // keeps a consistent view.
    Layer[] _layers;

    // The released table: exactly what is being served right now.
    Dictionary<string, Candidate> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A fixed set of layers — the shape a resolved configuration produces, and the one tests use.
    /// </summary>
    /// <remarks>
    /// Earlier layers outrank later ones, and every layer outranks the game's own files.
    /// </remarks>
    public ResourceOverrides(IReadOnlyList<OverrideLayer> layers, IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(layers);

        _logger = logger ?? NullLogger.Instance;
        // Roots are stored as full paths, so the StartsWith containment checks compare like with
        // like. A blank root becomes null, and that layer scans to an empty index.
        _layers = [.. layers.Select(layer => new Layer(
            layer.Id,
            layer.Name,
            string.IsNullOrWhiteSpace(layer.Root) ? null : Path.GetFullPath(layer.Root),
            layer.Enabled))];
    }

    /// <summary>The number of override files in force, after every mod has won its files.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _files.Count;
            }
        }
    }

    /// <summary>
    /// Whether any mod supplies a file at all — which is what mounting a bundle means, whatever shape
    /// it took on disk.
    /// </summary>
    /// <remarks>A layer with an empty index supplies nothing, so it does not count.</remarks>
    public bool HasContent
    {
        get
        {
            lock (_gate)
            {
                // Disabled layers count too: their indexes are kept so they can be enabled later.
                return _layers.Any(layer => layer.Index.Count > 0);
            }
        }
    }

    /// <summary>Whether every file is being turned away — the measurable stand-in for "mods off".</summary>
    /// <remarks>
    /// Settable: a session with mods mounted can still be run without them, and measured, and the way to
    /// get that comparison must not require a second install.
    /// </remarks>
    public bool Bypassed { get; set; }

    /// <summary>
    /// Whether a named file is on the packer's exclude list, so it is served from the install even
    /// though a mod supplies one.
    /// </summary>
    /// <remarks>
    /// Pushed here rather than asked by <see cref="TryRead"/>, because the engine sits beside the packing
    /// manifest and the override directory but does not read either.
    /// </remarks>
    public Func<string, bool>? Withheld { get; set; }

    bool IsWithheld(string relativePath)
        => Withheld is { } withheld && withheld(relativePath);

    /// <summary>Whether the engine is consulting the override directories at all right now.</summary>
    public bool IsActive => !Bypassed && Count > 0;

    /// <summary>The paths an override is being served for right now.</summary>
    public IReadOnlyCollection<string> Paths
    {
        get
        {
            lock (_gate)
            {
                // The keys are copied under the lock, so the caller holds a fixed list while later
                // rescans replace the table.
                return _files.Keys.ToArray();
            }
        }
    }

    /// <summary>
    /// What is being served, layer by layer, in precedence order (winner first).
    /// </summary>
    /// <remarks>
    /// A layer with zero <see cref="LayerInfo.Wins"/> is supplying nothing at all — which is either
    /// correct (a packing listing of files whose bytes are already shipped) or a mis-authored layer.
    /// </remarks>
    public IReadOnlyList<LayerInfo> Layers
    {
        get
        {
            lock (_gate)
            {
                var wins = new int[_layers.Length];
                foreach (var candidate in _files.Values)
                {
                    // Candidate.Layer is the layer's position at the last scan. It is used as an
                    // index into this array, so it must stay within the current layer count.
                    wins[candidate.Layer]++;
                }

                var report = new List<LayerInfo>();
                report.AddRange(_layers.Select((layer, index) => new LayerInfo(
                    layer.Id,
                    layer.Name,
                    layer.Root,
                    layer.Enabled,
                    layer.Index.Count,
                    wins[index])));

                return report.AsReadOnly();
            }
        }
    }

    /// <summary>
    /// What a scan changed, so a rescan announces itself only when there is something to say.
    /// </summary>
    /// <remarks>
    /// "Moved" rather than "Count", because a file retimed on disk keeps the same count while no longer
    /// being what is being served.
    /// </remarks>
    public readonly record struct ScanResult(int Total, int Added, int Removed, int Changed)
    {
        public bool Moved => Added > 0 || Removed > 0 || Changed > 0;

        public override string ToString() => $"{Total} override(s); {Added} new, {Changed} changed, {Removed} gone";
    }

    /// <summary>
    /// Scans every layer and re-derives what is in force, reporting how it moved.
    /// </summary>
    /// <remarks>
    /// This is what a rescan is: without it an override archive mounted after the launcher started would
    /// never be seen, because the archive's entries were read exactly once.
    /// </remarks>
    public ScanResult Rescan()
    {
        // The array is taken once, outside the lock, so the slow disk scan holds no lock. Layer
        // positions stay those of this snapshot through the whole scan.
        var layers = _layers;
        var indexed = new Dictionary<string, Candidate>[layers.Length];
        for (var i = 0; i < layers.Length; i++)
        {
            // A disabled layer is scanned too, so enabling it later needs only a merge.
            indexed[i] = ScanLayer(layers, i);
        }

        lock (_gate)
        {
            var before = _files;

            for (var i = 0; i < layers.Length; i++)
            {
                // Indexes go onto the snapshot's Layer objects. A layer unmounted meanwhile
                // receives an index that Merge, reading the current _layers, never sees.
                layers[i].Index = indexed[i];
            }

            // The merge and the compare run under the lock, so a concurrent reader sees either the
            // old table or the new one, never a half-built one.
            _files = Merge();
            return Compare(before, _files);
        }
    }

    /// <summary>Adds a layer and serves what it serves, without restarting the game.</summary>
    public ScanResult Mount(OverrideLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);

        var mounted = new Layer(
            layer.Id,
            layer.Name,
            string.IsNullOrWhiteSpace(layer.Root) ? null : Path.GetFullPath(layer.Root),
            layer.Enabled);

        lock (_gate)
        {
            // Re-mounting an id replaces it rather than duplicating it, which is how a mod is
            // repackaged in place.
            _layers = [mounted, .. _layers.Where(existing => !string.Equals(existing.Id, layer.Id, StringComparison.OrdinalIgnoreCase))];
        }

        // Mount rescans every layer, not only the new one, because positions shift and each
        // Candidate records its layer's position.
        return Rescan();
    }

    /// <summary>
    /// Removes a layer and stops serving its files. Returns <see langword="false"/> when the layer is
    /// not one the engine is serving.
    /// </summary>
    public bool Unmount(string layer, out ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(layer);

        result = default;
        lock (_gate)
        {
            // A filter that removed nothing leaves the length unchanged, which is how an unknown
            // id is detected.
            var remaining = _layers.Where(existing => !string.Equals(existing.Id, layer, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (remaining.Length == _layers.Length)
            {
                return false;
            }

            _layers = remaining;
        }

        result = Rescan();
        return true;
    }

    /// <summary>
    /// Turns a layer on or off without removing it — which is how a mod is measured against
    /// <b>itself</b>: the same mount, the same files, served or not.
    /// </summary>
    public bool SetEnabled(string layer, bool enabled, out ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(layer);

        result = default;
        // Find resolves the position outside the lock, and the index is then used inside it.
        var at = Find(layer);
        if (at < 0)
        {
            return false;
        }

        lock (_gate)
        {
            if (_layers[at].Enabled == enabled)
            {
                // Nothing moved, so the result carries the current total with zero changes, and no
                // rescan or merge is done.
                result = new ScanResult(_files.Count, 0, 0, 0);
                return true;
            }

            // Enabling needs only a merge, because Rescan indexed this layer even while it was
            // disabled.
            _layers[at].Enabled = enabled;
            var before = _files;
            _files = Merge();
            result = Compare(before, _files);
        }

        return true;
    }

    /// <summary>
    /// Resolves a <c>-Layer</c> argument: a 1-based position in the current order, or an id.
    /// </summary>
    public int Find(string layer)
    {
        ArgumentNullException.ThrowIfNull(layer);

        for (var i = 0; i < _layers.Length; i++)
        {
            if (string.Equals(_layers[i].Id, layer, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // An id match is tried first, so a layer whose id looks like a number is found by id
        // before by position. For example, "2" is taken as the second layer only when no id equals
        // "2".
        return int.TryParse(layer, out var position) && position >= 1 && position <= _layers.Length
            ? position - 1
            : -1;
    }

    /// <summary>
    /// Which layer a file is being served from right now, or -1 when it is none of them.
    /// </summary>
    public int LayerOf(string relativePath)
    {
        lock (_gate)
        {
            return _files.TryGetValue(relativePath, out var candidate) ? candidate.Layer : -1;
        }
    }

    /// <summary>A path more than one enabled layer supplies, and which ones.</summary>
    /// <remarks>
    /// Mod compatibility is mostly this question: two mods that replace the same file need an order,
    /// and "which one won" should be a report rather than something to work out file by file.
    /// </remarks>
    public IReadOnlyList<Conflict> Conflicts()
    {
        var conflicts = new List<Conflict>();

        lock (_gate)
        {
            foreach (var (path, candidate) in _files)
            {
                List<int>? covered = null;
                // Only layers after the winner can lose to it. Earlier layers would have won, and
                // disabled layers are not counted as covered.
                for (var i = candidate.Layer + 1; i < _layers.Length; i++)
                {
                    if (_layers[i].Enabled && _layers[i].Index.ContainsKey(path))
                    {
                        (covered ??= []).Add(i);
                    }
                }

                if (covered is not null)
                {
                    conflicts.Add(new Conflict(path, candidate.Layer, covered));
                }
            }
        }

        // The report is sorted by path so it reads the same whatever the dictionary's order.
        conflicts.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path));
        return conflicts;
    }

    /// <summary>What a conflict report records for a path: who serves it, and who lost to them.</summary>
    /// <param name="Covered">Layers that supply the path and are suppressed by the winner.</param>
    public sealed record Conflict(string Path, int Winner, IReadOnlyList<int> Covered);

    /// <summary>
    /// What a layer is serving right now.
    /// </summary>
    /// <remarks>
    /// <see cref="Wins"/> counts the files this layer is serving <b>now</b>, which is "what it changed",
    /// not "what it named": a layer can name hundreds of files and win none of them, and a manifest
    /// count alone cannot say which case it is.
    /// </remarks>
    public readonly record struct LayerInfo(string Id, string Name, string? Root, bool Enabled, int Files, int Wins);

    /// <summary>
    /// Whether <paramref name="relativePath"/> is supplied by a mod, whether it is loose or inside an
    /// archive.
    /// </summary>
    public bool Has(string relativePath)
    {
        if (relativePath.Length == 0)
        {
            return false;
        }

        lock (_gate)
        {
            // This deliberately ignores Bypassed, Enabled and the withheld list. Supplies is the
            // question of what will actually be served.
            foreach (var layer in _layers)
            {
                if (layer.Index.ContainsKey(relativePath))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a read of <paramref name="relativePath"/> will actually be answered from a mod, rather
    /// than merely being one of the paths one supplies.
    /// </summary>
    /// <remarks>
    /// The distinction follows the packer's exclude list: a file it withholds is served
    /// from the install, so a mod supplies it only speculatively.
    /// </remarks>
    public bool Supplies(string relativePath)
    {
        // Withheld and bypassed paths are refused before the table is consulted, the same order of
        // checks that TryRead keeps.
        if (Bypassed || relativePath.Length == 0 || IsWithheld(relativePath))
        {
            return false;
        }

        lock (_gate)
        {
            return _files.ContainsKey(relativePath);
        }
    }

    /// <summary>
    /// Whether any layer <b>is serving</b> a loose file at this exact path — an existence probe, so a
    /// file is not read into memory just to be asked about.
    /// </summary>
    public bool HasFile(string relativePath) => LayerFile(relativePath) is not null;

    /// <summary>
    /// Returns a loose file's bytes from whichever root wins at this path, or false when there is none.
    /// </summary>
    public bool TryReadFile(string relativePath, out ReadOnlyMemory<byte> data)
    {
        data = default;
        var file = LayerFile(relativePath);
        if (file is null)
        {
            return false;
        }

        try
        {
            // Loose reads go straight to disk, not through the scanned table, so a file dropped in
            // since the last scan is already served here.
            data = File.ReadAllBytes(file);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _logger.Warning(LogCategory, $"Override '{file}' could not be read: {error.Message}");
            return false;
        }
    }

    /// <summary>The loose file, from whichever root wins at this path, or null when there is none.</summary>
    string? LayerFile(string relativePath)
    {
        // A withheld file is not served from a layer either: the packer excluded it because the executable
        // always reads it from the install.
        if (relativePath.Length == 0 || IsWithheld(relativePath))
        {
            return null;
        }

        foreach (var root in RootsInForce())
        {
            var candidate = Path.Combine(root, relativePath);
            // The resolved path must stay under the root. A relative path with ".." that escapes
            // the layer's directory is not served from it.
            if (File.Exists(candidate) && IsWithin(root, Path.GetFullPath(candidate)))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Whether the full path is the root itself or lies beneath it.</summary>
    static bool IsWithin(string root, string full)
        => string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Merges one directory's entries across the layers in force: any layer may add a file the game
    /// does not have, or a whole directory of them, without replacing what the game already ships.
    /// </summary>
    List<string> LayerEntries(string relativeDirectory, Func<string, IEnumerable<string>> list)
    {
        // A sorted, de-duplicated union, so the listing does not depend on the order of the layers.
        var entries = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in RootsInForce())
        {
            var directory = Path.Combine(root, relativeDirectory);
            // The same containment rule as for files applies to directories, so a listing never
            // walks outside a layer's root.
            if (Directory.Exists(directory) && IsWithin(root, Path.GetFullPath(directory)))
            {
                foreach (var file in list(directory))
                {
                    entries.Add(ResourcePath.Normalize(Path.GetRelativePath(root, file)));
                }
            }
        }

        return entries.ToList();
    }

    /// <summary>
    /// The loose files a directory holds, across the layers; <paramref name="relativeDirectory"/> is
    /// engine space.
    /// </summary>
    /// <remarks>
    /// Overridden names only — every other file is the game's own directory's business, the same rule
    /// the loose-file layer keeps.
    /// </remarks>
    public IEnumerable<string> EnumerateFiles(string relativeDirectory, string searchPattern)
        => LayerEntries(relativeDirectory, directory => Directory.EnumerateFiles(directory, searchPattern)).Where(path => !IsWithheld(path));

    /// <summary>The loose directories a directory holds, across the layers.</summary>
    public IEnumerable<string> EnumerateDirectories(string relativeDirectory)
        => LayerEntries(relativeDirectory, Directory.EnumerateDirectories);

    /// <summary>
    /// Returns an override's bytes, or false when no mod supplies that path and the game's own applies.
    /// </summary>
    public bool TryRead(string relativePath, out ReadOnlyMemory<byte> data)
        => TryRead(relativePath, out data, out _);

    /// <summary>
    /// As <see cref="TryRead(string, out ReadOnlyMemory{byte})"/>, with the identity the bytes were
    /// taken under — for a caller caching what it derives from them, which must not be told they are
    /// unchanged when a mod has since replaced the file.
    /// </summary>
    public bool TryRead(string relativePath, out ReadOnlyMemory<byte> data, out string stamp)
    {
        data = default;
        stamp = string.Empty;

        if (Bypassed || relativePath.Length == 0 || IsWithheld(relativePath))
        {
            return false;
        }

        Candidate candidate;
        lock (_gate)
        {
            if (!_files.TryGetValue(relativePath, out candidate))
            {
                return false;
            }
        }

        try
        {
            byte[] bytes;
            // A negative Offset marks a loose file, read whole. Anything else is a slice of an
            // archive.
            if (candidate.Offset < 0)
            {
                bytes = File.ReadAllBytes(candidate.Path);
            }
            else
            {
                // Exactly Length bytes are read from Offset. An archive that has shrunk since the
                // scan makes ReadExactly throw end-of-stream, which is an IOException and is
                // caught below.
                bytes = new byte[candidate.Length];
                using var stream = File.OpenRead(candidate.Path);
                stream.Position = candidate.Offset;
                stream.ReadExactly(bytes);
            }

            data = bytes;
            // The stamp is taken from the candidate the bytes were read under, not from a fresh
            // lookup.
            stamp = Stamp(candidate);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The listing said the file was there and it is not any more — read between a scan and
            // here, which a rescan closes properly next time around.
            _logger.Warning(LogCategory, $"Override '{relativePath}' could not be read: {error.Message}");
            return false;
        }
    }

    /// <summary>Identity of what a <see cref="Candidate"/> would read as.</summary>
    static string Stamp(Candidate candidate)
    {
        // The path is upper-cased so that the same file reached under a different letter case
        // stamps the same. Invariant culture keeps the ticks and numbers culture-free. Offset,
        // length and write time all feed the stamp, so re-timing the archive or moving an entry
        // within it gives a new stamp.
        var text = string.Create(CultureInfo.InvariantCulture, $"{candidate.Path.ToUpperInvariant()}|{candidate.Offset}|{candidate.Length}|{candidate.Written.Ticks}");
        // Only the first 8 bytes of the SHA-256 digest are kept, which gives a 16-character
        // lower-case hex string.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))[..8]);
    }

    /// <summary>Roots in order of precedence, highest first.</summary>
    IEnumerable<string> RootsInForce()
    {
        // When bypassed, no root is in force, so loose lookups and listings both come back empty.
        if (Bypassed)
        {
            yield break;
        }

        for (var i = 0; i < _layers.Length; i++)
        {
            if (_layers[i].Enabled && _layers[i].Root is { } root)
            {
                yield return root;
            }
        }
    }

    /// <summary>Indexes one layer: its loose files first, then the entries of its archives.</summary>
    Dictionary<string, Candidate> ScanLayer(Layer[] layers, int layer)
    {
        var index = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        var root = layers[layer].Root;
        // A missing root directory is not an error: the layer simply supplies nothing until it
        // appears and a rescan sees it.
        if (root is null || !Directory.Exists(root))
        {
            return index;
        }

        var archives = new List<(string Relative, string Path)>();

        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var relative = ResourcePath.Normalize(Path.GetRelativePath(root, file));
            // A path that normalizes to nothing cannot be looked up and is skipped.
            if (relative.Length == 0)
            {
                continue;
            }

            // Archives are set aside and indexed only after every loose file, which is what lets
            // loose files win within a layer.
            if (relative.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase))
            {
                archives.Add((relative, file));
                continue;
            }

            FileInfo info;
            try
            {
                info = new FileInfo(file);
            }
            catch (IOException)
            {
                // Deleted between the enumeration and here; the next rescan does not see it.
                continue;
            }

            // Loose files go in first, so within a layer a loose file wins over an archived entry of
            // the same path.
            index.TryAdd(relative, new Candidate(file, info.Length, info.LastWriteTimeUtc) { Layer = layer });
        }

        // Sorted by name, so that when two archives name the same entry the first one in that order is
        // the one served rather than whichever directory entry scanned first.
        archives.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Relative, b.Relative));
        foreach (var (relative, file) in archives)
        {
            IndexArchive(index, layer, relative, file);
        }

        return index;
    }

    /// <summary>
    /// Indexes an archive's data entries, serving each by its derived resource path.
    /// </summary>
    void IndexArchive(Dictionary<string, Candidate> index, int layer, string archive, string path)
    {
        FileInfo info;
        IReadOnlyList<IresIndex.Located> contents;
        try
        {
            info = new FileInfo(path);
            using var stream = File.OpenRead(path);
            contents = IresIndex.Read(stream);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or IlffFormatException)
        {
            _logger.Warning(LogCategory, $"Override archive '{path}' could not be read: {error.Message}");
            return;
        }

        var indexed = 0;
        foreach (var entry in contents)
        {
            // Only data entries become overrides. Other kinds of entry are not served as files.
            if (entry.Kind != IresEntryKind.Body)
            {
                continue;
            }

            var resourcePath = Core.Resources.OverridePath.For(archive, entry.Name);
            // An entry whose derived path is empty cannot be addressed and is skipped.
            if (resourcePath.Length == 0)
            {
                continue;
            }

            // TryAdd keeps whichever of loose file or earlier archive was indexed first. The count
            // below covers only the entries this archive actually won.
            if (index.TryAdd(resourcePath, new Candidate(path, entry.Length, info.LastWriteTimeUtc)
            {
                Offset = entry.Offset,
                Layer = layer,
            }))
            {
                // The logged figure is what this archive won within its layer, not how many
                // entries it holds.
                indexed++;
            }
        }

        _logger.Information(LogCategory, $"'{LayerName(layer)}': '{archive}' contributes {indexed} override(s).");
    }

    /// <summary>The released table: what is in force once every enabled layer's winners are in.</summary>
    Dictionary<string, Candidate> Merge()
    {
        var merged = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in _layers)
        {
            if (!layer.Enabled)
            {
                continue;
            }

            // First in wins: the layers are in precedence order, winner first.
            foreach (var (path, candidate) in layer.Index)
            {
                // TryAdd never overwrites, so the first enabled layer to name a path keeps it.
                merged.TryAdd(path, candidate);
            }
        }

        return merged;
    }

    static ScanResult Compare(Dictionary<string, Candidate> previous, Dictionary<string, Candidate> next)
    {
        var added = 0;
        var changed = 0;
        foreach (var (path, candidate) in next)
        {
            if (!previous.TryGetValue(path, out var old))
            {
                added++;
            }
            else if (old != candidate)
            {
                changed++;
            }
        }

        // Removed counts paths served before and no longer served at all. A path that merely
        // changed layer counts as changed instead.
        var removed = previous.Keys.Count(path => !next.ContainsKey(path));
        return new ScanResult(next.Count, added, removed, changed);
    }

    /// <summary>
    /// A layer index from an older snapshot can exceed the current count, and this guard then
    /// yields an empty name rather than throwing.
    /// </summary>
    string LayerName(int layer) => layer < _layers.Length ? _layers[layer].Name : string.Empty;

    /// <summary>One mount: an ordered source, enabled or not.</summary>
    sealed class Layer(string id, string name, string? root, bool enabled)
    {
        public string Id { get; } = id;

        public string Name { get; } = name;

        public string? Root { get; } = root;

        public bool Enabled { get; set; } = enabled;

        /// <summary>What this layer supplies, already ordered within itself.</summary>
        /// <remarks>Replaced whole on a scan rather than edited.</remarks>
        public Dictionary<string, Candidate> Index { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where a file's bytes are to be found within a layer: a loose file (own <see cref="Path"/>,
    /// <see cref="Offset"/> &lt; 0) or an entry inside an override archive at <see cref="Offset"/>.
    /// </summary>
    readonly record struct Candidate(string Path, long Length, DateTime Written)
    {
        /// <summary>
        /// The default of -1 is what marks a loose file, so an archive entry must always set
        /// Offset.
        /// </summary>
        public long Offset { get; init; } = -1;

        /// <summary>Which layer in force supplies this candidate — precedence order.</summary>
        public int Layer { get; init; }
    }
}
