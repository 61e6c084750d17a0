using GarnoVik.Core;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;
using GarnoVik.Engine.Vfs;

namespace GarnoVik.Engine.Resources;

/// <summary>
/// Walks a script root for every copy of a named table script and runs each one, loading them through the
/// resource registry.
/// </summary>
public static class ScriptTableLoader
{
    private const string LogCategory = "Resources";

    /// <summary>How deep the walk descends: the root itself is at 0, its subdirectories at 1.</summary>
    public const int DefaultMaxDepth = 8;

    /// <summary>
    /// Finds every copy of <paramref name="scriptName"/> under <paramref name="root"/> and runs them in the order
    /// the walk finds them.
    /// </summary>
    /// <remarks>
    /// Every script reaches the loader through <see cref="ResourceRegistry.TryLoad"/>, so an override of a script
    /// still wins over the file it shadows.
    /// </remarks>
    public static int WalkAndRun(
        VirtualFileSystem fileSystem,
        ResourceRegistry resources,
        NativeRegistry natives,
        string root,
        string scriptName,
        IGarnoVikLogger? logger = null,
        int maxDepth = DefaultMaxDepth)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(root);
        ArgumentException.ThrowIfNullOrEmpty(scriptName);

        // Named apart from the parameter so the null fallback doesn't reassign the argument.
        var logger_ = logger ?? NullLogger.Instance;

        var scripts = new List<string>();
        FindScripts(fileSystem, root, scriptName, scripts, depth: 0, maxDepth);

        var ran = 0;

        foreach (var script in scripts)
        {
            var name = ToResourceName(script, root);

            // Loading by name, rather than straight off the disk, lets an override of the script
            // take its place.
            if (!resources.TryLoad(name, out var source))
            {
                logger_.Warning(LogCategory, $"Script '{name}' vanished between the scan and the load.");
                continue;
            }

            QvmProgram program;
            try
            {
                program = QvmProgram.Read(source);
            }
            catch (QvmFormatException exception)
            {
                throw new EngineFatalException("Couldn't load script: " + name, exception);
            }

            var interpreter = new QvmInterpreter(program, natives);
            var error = interpreter.Run();
            // Any fault stops the whole walk; the scripts already run are not undone.
            if (error != QvmError.NoError)
                throw new EngineFatalException($"{name} faulted with {error}: {interpreter.ErrorMessage}");

            ran++;
        }

        return ran;
    }

    /// <summary>
    /// A scan result as the resource name the registry keys it by: a path already under the root, or already
    /// carrying a drive prefix, is kept as it is; any other gets the root's drive prefix.
    /// </summary>
    public static string ToResourceName(string path, string root)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentException.ThrowIfNullOrEmpty(root);

        var normalized = path.Replace('\\', '/');
        // For example "c:/a/b.qvm" under root "c:/a" stays as it is, while "/x/t.qvm" under root
        // "c:/a" becomes "c:x/t.qvm".
        if (normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase) || normalized.Contains(':', StringComparison.Ordinal))
            return normalized;

        var drive = root.IndexOf(':', StringComparison.Ordinal);
        var rootDrive = drive >= 0 ? root[..(drive + 1)] : string.Empty;

        // A root without a drive gives an empty prefix, so only the leading slashes are trimmed.
        return rootDrive + normalized.TrimStart('/');
    }

    private static void FindScripts(VirtualFileSystem fileSystem, string directory, string scriptName, List<string> scripts, int depth, int maxDepth)
    {
        // The root is depth 0, so DefaultMaxDepth 8 searches nine levels of directories.
        if (depth > maxDepth)
            return;

        // The files in a directory are listed before its subdirectories, so shallower copies run
        // first within each branch.
        scripts.AddRange(fileSystem.EnumerateFiles(directory, scriptName));

        foreach (var subDirectory in fileSystem.EnumerateDirectories(directory))
            FindScripts(fileSystem, subDirectory, scriptName, scripts, depth + 1, maxDepth);
    }
}
