using FentaTec.Formats.Ilff;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI.Editor.Widgets;

namespace FentaTec.Editor;

/// <summary>
/// What an argument cell may legally contain, gathered once so the table's boxes can offer it
/// instead of leaving a designer to remember file names. Everything is derived from the loaded
/// package, so a mod's own files appear without being hard-coded, and the cost is paid lazily
/// the first time a kind is asked for.
/// </summary>
internal sealed class ValueCatalog(IEditorHost host)
{
    // Shared content folders, consulted after the level's own folder.
    private static readonly string[] Shared =
        ["common", "weapons", "ammo", "humanplayer", "magicobj"];

    private static readonly ComboItem[] Criteria =
        [
            new("CRITERIA_HUMAN0", "the player"),
            new("CRITERIA_HUMAN1", "any human"),
            new("CRITERIA_VEHICLE", "a vehicle"),
        ];

    private int? _mission;
    private Dictionary<string, List<ComboItem>>? _byExtension;
    private List<ComboItem>? _keys;

    /// <summary>
    /// The suggestions for one cell. Kinds without known values get an empty list.
    /// </summary>
    public IReadOnlyList<ComboItem> For(ValueKind kind, string prefix = null)
    {
        int? mission = host.Mission?.Id;
        // The file lists belong to one level, so they are dropped when the mission changes; text
        // keys are kept across missions.
        if (mission != _mission) { _mission = mission; _byExtension = null; }

        return kind switch
        {
            ValueKind.Model => Files(".mef"),
            ValueKind.Sound => Files(".wav"),
            ValueKind.Texture => [.. Files(".tex"), .. Files(".tga"), .. Files(".bmp")],
            ValueKind.TextKey => Keys(),
            ValueKind.BracketedTextKey =>
                    // These cells take the key wrapped in angle brackets.
                    [.. Keys().Select(k => k with { Value = $"<{k.Value}>" })],
            ValueKind.Constant when prefix == "CRITERIA_" => Criteria,
            ValueKind.Constant when !string.IsNullOrEmpty(prefix) => Constants(prefix),
            _ => [],
        };
    }

    // Constant names come from the script names and every vocabulary family, exactly as written.
    private List<ComboItem> Constants(string prefix)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in host.ScriptNames)
            if (name.StartsWith(prefix, StringComparison.Ordinal)) names.Add(name);
        foreach (var name in host.Vocabulary.Families.Values.SelectMany(f => f.Values).Select(c => c.Key)
            .Where(n => n.StartsWith(prefix, StringComparison.Ordinal))) names.Add(name);
        return names.Order(StringComparer.Ordinal).Select(n => new ComboItem(n)).ToList();
    }

    // Resource names are path-shaped with forward slashes; the first folder to supply a file
    // name keeps it, the level's own folder coming before the shared ones.
    private List<ComboItem> Files(string extension)
    {
        if (_byExtension == null)
        {
            _byExtension = new(StringComparer.OrdinalIgnoreCase);
            var seen = new Dictionary<string, (string Name, string Source)>(StringComparer.OrdinalIgnoreCase);

            var folders = Shared.Select(s => $"LOCAL:{s}").ToList();
            if (host.Mission is { } level) folders.Insert(0, "LOCAL:" + level.MissionDirectory.TrimEnd('/'));

            foreach (string folder in folders)
            {
                foreach (string path in Walk(folder))
                {
                    string leaf = path[(path.LastIndexOf('/') + 1)..];
                    if (leaf.EndsWith(".res", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each name inside a resource archive is recorded with the archive's file
                        // name as its source, and the archive itself is never listed.
                        foreach (string name in Entries(path)) Add(seen, name, leaf);
                        continue;
                    }

                    // Any other file counts as itself, with no filter on its extension.
                    Add(seen, leaf, folder[(folder.IndexOf(':') + 1)..]);
                }
            }

            // Grouping goes by the extension as stored, and the outer dictionary ignores case, so
            // ".WAV" and ".wav" go into one key; if both occur, the group enumerated later
            // replaces the earlier one.
            foreach (var group in seen.Values.GroupBy(v => Path.GetExtension(v.Name)))
                _byExtension[group.Key] = group
                    .Select(v => new ComboItem(Path.GetFileNameWithoutExtension(v.Name), v.Source))
                    .OrderBy(i => i.Value, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // An extension that no folder supplied gives an empty list, and nothing is cached for it.
        return _byExtension.GetValueOrDefault(extension) ?? [];
    }

    // Records a file under its last path segment, unless an earlier source already supplied it.
    internal static void Add(Dictionary<string, (string Name, string Source)> seen, string name, string from)
    {
        string[] parts = name.Replace('\\', '/').Split('/');
        string leaf = parts[^1];
        // Entries are keyed on the bare file name without case, so a later folder or archive
        // cannot replace one found earlier, and two files with the same name in different
        // subfolders appear once.
        seen.TryAdd(leaf, (leaf, from));
    }

    private List<ComboItem> Keys()
    {
        if (_keys != null) return _keys;
        _keys = [];

        string[] languages = [.. Safe(() => host.Files.EnumerateDirectories("LOCAL:language"))];
        // A language folder ending in "english" is chosen if there is one; otherwise the first
        // listed folder is used, whatever order the host returns.
        string language = languages.FirstOrDefault(l => l.EndsWith("english", StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault();
        // With no language folder, the empty list stays cached, so the folders are not checked
        // again.
        if (language == null) return _keys;

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string path in Safe(() => host.Files.EnumerateFiles(language, "*.res")))
        {
            try
            {
                foreach (var entry in IresArchive
                    .Read(host.Files.ReadAllBytes(path)).Entries.Where(e => e.Kind == IresEntryKind.ContextString))
                {
                    // The text is cut at its terminator and shown as one line, at most 80 characters.
                    string text = entry.AsText().Split('\0')[0].ReplaceLineEndings(" ");
                    // When two archives use the same key, the first one read keeps its text.
                    names.TryAdd(entry.Name, text.Length > 80 ? text[..80] + "…" : text);
                }
            }
            // An unreadable archive is skipped; the keys from the others are still offered.
            catch (Exception e) when (e is IOException or IlffFormatException or InvalidDataException) { continue; }
        }

        _keys = names.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new ComboItem(p.Key, p.Value)).ToList();
        return _keys;
    }

    // Every file below the root, depth first, with forward slashes.
    private IEnumerable<string> Walk(string root)
    {
        // Subfolders are taken off the stack, so the last one pushed is visited first and the
        // order between sibling folders is reversed. This decides which file wins when names are
        // shared within one root.
        var folders = new Stack<string>([root]);
        while (folders.TryPop(out string folder))
        {
            foreach (string child in Safe(() => host.Files.EnumerateDirectories(folder))) folders.Push(child.Replace('\\', '/'));
            foreach (string file in Safe(() => host.Files.EnumerateFiles(folder, "*"))) yield return file.Replace('\\', '/');
        }
    }

    private IEnumerable<string> Entries(string archive)
    {
        // An archive that cannot be read contributes no names.
        try
        {
            return [.. IresArchive.Read(host.Files.ReadAllBytes(archive))
                .Entries.Where(e => e.Kind == IresEntryKind.Body).Select(e => e.Name)];
        }
        catch (Exception e) when (e is IOException or IlffFormatException or InvalidDataException) { return []; }
    }

    // A missing or inaccessible folder gives an empty list rather than an error.
    private static IEnumerable<string> Safe(Func<IEnumerable<string>> list)
    {
        // The list is built inside the try, so errors thrown by lazy enumeration are caught here
        // and not later by the caller.
        try { return [.. list()]; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
