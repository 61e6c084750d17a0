using System.Text.Json;
using FentaTec.Editor.Core.Graphs.Exec;
using FentaTec.Editor.Core.Projects;

namespace FentaTec.Editor;

/// <summary>
/// User macros, stored in the project's <c>macros</c> folder.
/// </summary>
internal sealed class MacroLibrary
{
    private readonly EditorProject _project;

    public const string Extension = ".macro.json";

    public MacroLibrary(EditorProject project)
    {
        _project = project;
    }

    /// <summary>
    /// Follows the project root each time it is read, so the folder is never cached.
    /// </summary>
    private string Folder => Path.Combine(_project.Root, "macros");

    /// <summary>Every editable macro, keyed by name. Unreadable files are skipped, not allowed to sink
    /// the whole library.</summary>
    public IReadOnlyDictionary<string, ExecMacro> Load()
    {
        Dictionary<string, ExecMacro> result = new(StringComparer.Ordinal);
        if (!Directory.Exists(Folder))
        {
            return result;
        }

        foreach (string path in Directory.EnumerateFiles(Folder, "*" + Extension))
        {
            try
            {
                ExecMacro macro = ExecMacroJson.Read(File.ReadAllBytes(path));
                // Two files that decode to the same macro name collide here, and the one
                // enumerated last wins.
                result[macro.Name] = macro;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
            {
                // A bad file stays on disk for the artist to repair; it is simply not on offer.
            }
        }

        return result;
    }

    /// <summary>Writes a macro, filed under a safe name.</summary>
    public void Save(ExecMacro macro)
    {
        ArgumentNullException.ThrowIfNull(macro);
        Directory.CreateDirectory(Folder);

        // Only letters, digits, '-' and '_' survive into the file name; anything else becomes '_'.
        string file = new(macro.Name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        // Names that differ only in replaced characters, such as "a b" and "a.b", both land in
        // "a_b" and overwrite each other.
        File.WriteAllBytes(Path.Combine(Folder, file + Extension), ExecMacroJson.Write(macro));
    }
}
