/*
 * Finds every file with a given name beneath a root through the virtual file system, walking
 * subdirectories depth-first down to a depth limit. It then loads each file through the
 * ResourceRegistry and runs it as a QVM program against the supplied natives. Scripts run in walk
 * order, so a directory's own matches come before its subdirectories'. A file that won't load is
 * logged and skipped, but a malformed or faulting script throws EngineFatalException and stops the
 * remaining runs.
 */
using FentaTec.Core;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Vfs;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Resources;

/// <summary>
///     Finds every script named <c>scriptName</c> under a root, down to a maximum depth, and runs
///     each one against the given natives.
/// </summary>
public static class ScriptTableLoader
{
    private const string LogCategory = "Resources";

    public const int DefaultMaxDepth = 8;

    public static int WalkAndRun(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives,
        string root, string scriptName, IFentaTecLogger? logger = null, int maxDepth = DefaultMaxDepth)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentException.ThrowIfNullOrEmpty(root);
        ArgumentException.ThrowIfNullOrEmpty(scriptName);
        logger ??= NullLogger.Instance;

        List<string> scripts = [];
        // The root is depth 0, and the walk stops only past maxDepth, so the default of 8 searches
        // the root plus eight levels below it.
        FindScripts(fileSystem, root, scriptName, scripts, 0, maxDepth);

        int completed = 0;
        foreach (string script in scripts)
        {
            // The walked path is mapped back to a registry name because TryLoad resolves by name.
            string resourceName = ToResourceName(script, root);
            if (!resources.TryLoad(resourceName, out ReadOnlyMemory<byte> bytes))
            {
                logger.Warning(LogCategory, $"Script '{resourceName}' vanished between the scan and the load.");
                continue;
            }

            QvmProgram program;
            try
            {
                program = QvmProgram.Read(bytes);
            }
            catch (QvmFormatException ex)
            {
                throw new EngineFatalException("Couldn't load script: " + resourceName, ex);
            }

            QvmInterpreter vm = new(program, natives);
            QvmError result = vm.Run();
            if (result != QvmError.None)
            {
                throw new EngineFatalException($"{resourceName} faulted with {result}: {vm.ErrorMessage}");
            }

            completed++;
        }

        // Counts only scripts that ran without a fault, since skipped files add nothing.
        return completed;
    }

    /// <summary>
    ///     The <see cref="ResourceRegistry"/> name for a walked path.
    /// </summary>
    public static string ToResourceName(string path, string root)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentException.ThrowIfNullOrEmpty(root);

        string normalized = path.Replace('\\', '/');
        // Paths already under root or holding a colon are kept; otherwise root's prefix up to its
        // first colon is prepended. For example, root "data:/missions" with "\m1\objects.qvm"
        // gives "data:m1/objects.qvm", and a root with no colon adds nothing.
        return normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase) || normalized.Contains(':', StringComparison.Ordinal)
            ? normalized
            : root[..(root.IndexOf(':', StringComparison.Ordinal) is >= 0 and var colon ? colon + 1 : 0)]
              + normalized.TrimStart('/');
    }

    private static void FindScripts(VirtualFileSystem fileSystem, string directory, string scriptName,
        List<string> scripts, int depth, int maxDepth)
    {
        if (depth > maxDepth)
        {
            return;
        }

        scripts.AddRange(fileSystem.EnumerateFiles(directory, scriptName));
        foreach (string child in fileSystem.EnumerateDirectories(directory))
        {
            FindScripts(fileSystem, child, scriptName, scripts, depth + 1, maxDepth);
        }
    }
}
