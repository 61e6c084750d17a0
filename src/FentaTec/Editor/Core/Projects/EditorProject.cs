using System.Text.Json;

namespace FentaTec.Editor.Core.Projects;

/// <summary>
/// One content project in the editor, laid out as
///
/// <code>
/// Hitman-Blood-Money/
/// └ MyProject/
///   ├ project.json     which mission each override belongs to, and what it was built against
///   └ files/
///     └ scripting.00.dat    the same relative path as in the installation
/// </code>
///
/// It is the whole parallel file system: anything here is an override, anything absent is the
/// installation's own file. Exporting is not a separate copy — a project already is an unpacked
/// game, so building the release is copying <see cref="FilesDirectory"/> wherever it should go.
/// </summary>
/// <remarks>
/// A project belongs to one game. That is not a limitation but an identity: the files inside it
/// have meaning only against that game's package tables, and <see cref="TitleId"/> is what keeps
/// one from being opened against another. Finding the game a project points at — and recording
/// another's path when it is not where the project remembered — is the shell's business.
/// </remarks>
public sealed class EditorProject
{
    /// <summary>The manifest at a project's root.</summary>
    public const string ManifestName = "project.json";

    /// <summary>The directory mirroring the installation.</summary>
    public const string FilesFolder = "files";

    /// <summary>The directory holding mission graphs, beside the files they edit.</summary>
    public const string GraphsFolder = "graphs";

    /// <summary>The suffix every mission graph file carries.</summary>
    public const string GraphExtension = ".graph.json";

    /// <summary>The directory holding authored macros, one file per definition.</summary>
    public const string MacrosFolder = "macros";

    /// <summary>The suffix every macro definition file carries.</summary>
    public const string MacroExtension = ".macro.json";

    private const int Schema = 1;

    private readonly Dictionary<int, MissionTarget> _targets = new();

    private EditorProject(string root, string name, string titleId)
    {
        Root = root;
        Name = name;
        TitleId = titleId;
    }

    /// <summary>The project's directory.</summary>
    public string Root { get; }

    /// <summary>The project's name.</summary>
    public string Name { get; }

    /// <summary>The manifest's formatID of the game this project was made for.</summary>
    public string TitleId { get; }

    /// <summary>The subtree a game's package tables search first.</summary>
    public string FilesDirectory => Path.Combine(Root, FilesFolder);

    /// <summary>
    /// The package layer exposing this project, named after the project's directory.
    /// </summary>
    public string LayerId => "editor-" + Path.GetFileName(Root.TrimEnd(Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar));

    /// <summary>
    /// Opens the project at <paramref name="root"/>, creating it if there is none — a directory
    /// the user may already have put a <see cref="FilesFolder"/> in is still created.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// The directory holds a project for another game; merging them would be silent corruption.
    /// </exception>
    public static EditorProject OpenOrCreate(string root, string titleId, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(titleId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Root is made absolute so later prefix checks and LayerId compare full paths.
        root = Path.GetFullPath(root);
        string manifestPath = Path.Combine(root, ManifestName);
        if (!File.Exists(manifestPath))
        {
            Directory.CreateDirectory(Path.Combine(root, FilesFolder));
            var fresh = new EditorProject(root, name, titleId);
            fresh.WriteManifest();
            return fresh;
        }

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
        JsonElement manifest = doc.RootElement;
        // Any schema but this one is rejected outright, and a schema or title of the wrong JSON
        // kind makes GetInt32 or GetString throw.
        if (!manifest.TryGetProperty("schema", out JsonElement schema) || schema.GetInt32() != Schema
            || !manifest.TryGetProperty("title", out JsonElement title)
            || title.GetString() is not { } storedTitleId)
        {
            throw new InvalidDataException($"'{manifestPath}' is not an editor project manifest.");
        }
        // Titles match case-insensitively, but the project keeps the casing stored in the
        // manifest.
        if (!string.Equals(storedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"'{root}' is a project for '{storedTitleId}', not '{titleId}'.");
        }

        // A stored non-empty name wins over the caller's; the argument is only a fallback.
        string loadedName = manifest.TryGetProperty("name", out JsonElement n)
            && n.GetString() is { Length: > 0 } stored ? stored : name;
        // Recreated when the user removed it, so FilesDirectory always exists after opening.
        Directory.CreateDirectory(Path.Combine(root, FilesFolder));
        var project = new EditorProject(root, loadedName, storedTitleId);
        if (manifest.TryGetProperty("missions", out JsonElement missions)
            && missions.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty file in missions.EnumerateObject())
            {
                // A key that is not an integer, or a target naming no MissionTarget, is skipped
                // rather than failing the open. The next WriteManifest writes only _targets, so
                // such entries are then lost.
                if (!int.TryParse(file.Name, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int missionId)
                    || !file.Value.TryGetProperty("target", out JsonElement target)
                    || !Enum.TryParse(target.GetString(), ignoreCase: true,
                        out MissionTarget recorded))
                {
                    continue;
                }
                project._targets[missionId] = recorded;
            }
        }
        return project;
    }

    /// <summary>What the project intends <paramref name="missionId"/>'s scripting to become.</summary>
    public MissionTarget TargetOf(int missionId) =>
        _targets.GetValueOrDefault(missionId, MissionTarget.Retail);

    /// <summary>
    /// Records — and writes down — the target of a mission's graph. A target that is already
    /// recorded writes nothing.
    /// </summary>
    public void SetTarget(int missionId, MissionTarget target)
    {
        // TargetOf reports Retail for missions never recorded, so without the key check an
        // explicit Retail on a new mission would be dropped instead of written.
        if (TargetOf(missionId) == target && _targets.ContainsKey(missionId))
        {
            return;
        }
        _targets[missionId] = target;
        WriteManifest();
    }

    /// <summary>
    /// The overriding file's full path for a game-relative path, which may use either separator.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="gamePath"/> is rooted or climbs out of the project, which would turn an
    /// override of one file into a write to something else entirely.
    /// </exception>
    public string PathFor(string gamePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamePath);
        // Leading separators are stripped so "/scripting.00.dat" stays under the subtree. A
        // drive-rooted path is still caught by IsPathRooted below.
        string relative = gamePath.Replace('\\', '/').TrimStart('/');
        string full = Path.GetFullPath(Path.Combine(FilesDirectory, relative));

        // The trailing separator makes a sibling such as "files2" fail the prefix test, and so
        // does the subtree itself: "." resolves to ".../files", which lacks the separator.
        string subtree = Path.GetFullPath(FilesDirectory) + Path.DirectorySeparatorChar;
        if (Path.IsPathRooted(relative) || !full.StartsWith(subtree, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"'{gamePath}' is not a path inside the game's installation.", nameof(gamePath));
        }
        return full;
    }

    /// <summary>True when the project overrides <paramref name="gamePath"/>.</summary>
    public bool Has(string gamePath) => File.Exists(PathFor(gamePath));

    /// <summary>
    /// Writes an override, creating its directories as the installation lays them out. Written to
    /// a sibling and moved over the target, so a crash or a lock between the two never leaves an
    /// override truncated.
    /// </summary>
    public void Write(string gamePath, ReadOnlySpan<byte> bytes)
    {
        WriteAtomically(PathFor(gamePath), bytes);
    }

    /// <summary>
    /// Where a mission's graph lives, beside the files it produces but outside that subtree:
    /// mirroring the installation there would mean a mission's graph is indistinguishable from
    /// an override of its script, and the shell could not tell what it had authored.
    /// </summary>
    public string GraphPathFor(string gamePath)
    {
        string path = PathFor(gamePath);
        string relative = Path.GetRelativePath(FilesDirectory, path);
        // ChangeExtension replaces only the last extension: "scripting.00.dat" becomes
        // "scripting.00.graph.json". Game paths differing only in that extension share one graph.
        return Path.Combine(Root, GraphsFolder, Path.ChangeExtension(relative, GraphExtension));
    }

    /// <summary>A mission's authored graph, or null when it has none.</summary>
    public byte[]? ReadGraph(string gamePath)
    {
        string path = GraphPathFor(gamePath);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>Records a mission's graph, creating its directories as the project lays them out.</summary>
    public void WriteGraph(string gamePath, ReadOnlySpan<byte> bytes)
    {
        WriteAtomically(GraphPathFor(gamePath), bytes);
    }

    /// <summary>
    /// Every authored macro, keyed by the file stem its author gave it — the key is what a graph
    /// links a call to, so it must be the stem a tool that never saw this project would derive.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> ReadMacros()
    {
        string directory = Path.Combine(Root, MacrosFolder);
        if (!Directory.Exists(directory))
        {
            return new Dictionary<string, byte[]>(StringComparer.Ordinal);
        }
        // Only the top level of the folder is searched. The key is the name minus the suffix, so
        // "ambush.macro.json" becomes "ambush", and ordinal keys keep names differing only in case
        // apart.
        return Directory.EnumerateFiles(directory, "*" + MacroExtension)
            .ToDictionary(
                f => Path.GetFileName(f)[..^MacroExtension.Length],
                File.ReadAllBytes,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Records a macro definition. <paramref name="name"/> is the file's whole stem, so it is
    /// validated as a file name rather than sanitised — a link breaks silently if the name the
    /// author sees is not the one on disk.
    /// </summary>
    public void WriteMacro(string name, ReadOnlySpan<byte> bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Names are rejected, not altered, so the key ReadMacros derives is exactly this name.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException($"'{name}' cannot be a macro's file name.", nameof(name));
        }
        WriteAtomically(Path.Combine(Root, MacrosFolder, name + MacroExtension), bytes);
    }

    /// <summary>Creates directories as needed and lands the bytes atomically through a staging
    /// file beside the target.</summary>
    private static void WriteAtomically(string target, ReadOnlySpan<byte> bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A sibling of the target, not a temporary directory: moving across roots is a copy, and
        // a copy re-opens the window this exists to close.
        string staging = target + ".saving";
        // Create truncates a staging file left by an earlier interrupted write.
        using (var stream = new FileStream(staging, FileMode.Create, FileAccess.Write,
            FileShare.None))
        {
            stream.Write(bytes);
            // The bytes reach the disk before the rename, so the move never exposes a file whose
            // contents exist only in cache.
            stream.Flush(flushToDisk: true);
        }
        File.Move(staging, target, overwrite: true);
    }

    /// <summary>
    /// Drops the override, so the installation's own file is visible again. True when there was
    /// anything to drop — reverting an unmodified mission changes nothing.
    /// </summary>
    public bool Revert(string gamePath)
    {
        string path = PathFor(gamePath);
        if (!File.Exists(path))
        {
            return false;
        }
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// Writes the project out as a complete, standalone tree — its files and nothing of the
    /// project: no manifest, so the result is not itself a project, and so no graphs, so the
    /// result stands on its own. What leaves this method copies into an installation as plainly
    /// as across drives, and is read back as one — because that is all a project ever was.
    /// </summary>
    /// <param name="target">Replaced wholesale: stale overrides from a previous export would ship.</param>
    /// <returns>What it wrote, in game-relative form, for the caller to account for.</returns>
    public IReadOnlyList<string> ExportTo(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        string full = Path.GetFullPath(target);
        string projectFull = Path.GetFullPath(Root) + Path.DirectorySeparatorChar;
        string fullDir = Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;
        // The separator is appended so a target equal to Root also fails, and a target holding
        // the project fails too. Otherwise the recursive delete below would remove the project.
        if ((full + Path.DirectorySeparatorChar).StartsWith(projectFull, StringComparison.OrdinalIgnoreCase)
            || projectFull.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("An export cannot be written inside its own project.",
                nameof(target));
        }
        if (Directory.Exists(full))
        {
            // The old export is gone before any copy starts, so a copy that fails midway leaves
            // only a partial tree.
            Directory.Delete(full, recursive: true);
        }

        var written = new List<string>();
        foreach (string file in Directory.EnumerateFiles(FilesDirectory, "*",
            SearchOption.AllDirectories))
        {
            // Staging files from interrupted writes are not overrides and must not ship.
            if (file.EndsWith(".saving", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string relative = Path.GetRelativePath(FilesDirectory, file);
            string destination = Path.Combine(full, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
            // Forward slashes on every platform, the same form PathFor accepts.
            written.Add(relative.Replace('\\', '/'));
        }
        return written;
    }

    private void WriteManifest()
    {
        using var stream = new FileStream(Path.Combine(Root, ManifestName), FileMode.Create,
            FileAccess.Write, FileShare.None);
        // Declared after the stream, the writer is disposed first, flushing its buffer before the
        // stream closes.
        using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        json.WriteStartObject();
        json.WriteNumber("schema", Schema);
        json.WriteString("name", Name);
        json.WriteString("title", TitleId);
        if (_targets.Count > 0)
        {
            json.WriteStartObject("missions");
            // Ordered by id so repeated saves produce the same file.
            foreach (var (missionId, target) in _targets.OrderBy(t => t.Key))
            {
                // Invariant culture, matching the parse in OpenOrCreate, so ids round-trip on any
                // locale.
                json.WriteStartObject(missionId.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
                // Every target other than Retail is written as "fentatec".
                json.WriteString("target",
                    target == MissionTarget.Retail ? "retail" : "fentatec");
                json.WriteEndObject();
            }
            json.WriteEndObject();
        }
        json.WriteEndObject();
    }
}
