using System.Collections.Generic;
using FentaTec.Formats.Ilff;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>Makes a mission's files from another mission's.</summary>
/// <remarks>
/// A mission's script states its id, its name, the mission that follows it and its directories;
/// those are the figures rewritten here.
/// </remarks>
public static class NewMission
{
    /// <summary>The script's one library call, which carries every one of those figures.</summary>
    public const string DefineFunction = "DefineMission";

    /// <summary>Where a mission's own script sits within its directory.</summary>
    public const string ScriptName = "mission.qvm";

    /// <summary>The longest name the game shows.</summary>
    public const int MaximumNameLength = 31;

    /// <summary>
    /// These are positions in the DefineMission argument list. Rewrite refuses any script that does
    /// not have exactly ArgumentCount arguments.
    /// </summary>
    private const int IdArgument = 0;
    private const int NameArgument = 1;
    private const int NextArgument = 4;
    private const int DirectoryArgument = 5;
    private const int LevelPackDirectoryArgument = 7;
    private const int ArgumentCount = 11;

    /// <summary>The directory a mission lives in, beside the one it was made from, numbered by its id.</summary>
    /// <remarks>Written with <c>/</c> as the separator, whatever the base directory uses.</remarks>
    public static string DirectoryFor(string baseDirectory, int id)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(baseDirectory);
        // Trailing separators are trimmed first so that "a/level3/" still swaps out the last
        // segment. A base with no separator at all gives a bare "level{id}".
        string normalised = baseDirectory.Replace('\\', '/').TrimEnd('/');
        int slash = normalised.LastIndexOf('/');
        return slash < 0 ? $"level{id}" : $"{normalised[..slash]}/level{id}";
    }

    /// <summary>The files of a new mission: the base's, reaimed, and its own, described by <paramref name="name"/>.</summary>
    /// <param name="baseDirectory">The directory the base mission was loaded from.</param>
    /// <param name="baseScript">The base's own script, decompiled and described again.</param>
    /// <param name="baseFiles">Every other file the base loads.</param>
    /// <param name="id">The new mission's id; a campaign goes to it by this.</param>
    /// <param name="name">What its briefing calls it, at most <see cref="MaximumNameLength"/> characters.</param>
    /// <param name="previous">
    /// The mission to repoint at this one, as a directory and its own saved script; null for none.
    /// </param>
    /// <returns>Paths relative to the root, to be written beneath it.</returns>
    /// <exception cref="System.ArgumentException"><paramref name="name"/> is too long for the game to show.</exception>
    public static IReadOnlyList<(string RelativePath, byte[] Bytes)> Build(string baseDirectory,
        System.ReadOnlyMemory<byte> baseScript, IEnumerable<(string RelativePath, System.ReadOnlyMemory<byte> Bytes)> baseFiles,
        int id, string name, (string Directory, System.ReadOnlyMemory<byte> Script)? previous)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(name);
        System.ArgumentNullException.ThrowIfNull(baseFiles);
        if (name.Length > MaximumNameLength)
            throw new System.ArgumentException($"A mission's name is at most {MaximumNameLength} characters.", nameof(name));

        string directory = DirectoryFor(baseDirectory, id);
        List<(string, byte[])> files = [];
        // Relocated, not copied raw: resource archives may name paths under the base's directory.
        foreach ((string RelativePath, System.ReadOnlyMemory<byte> Bytes) in baseFiles)
        {
            // The base's own script is skipped here, because the rewritten script is added
            // separately below.
            if (RelativePath.Equals(ScriptName, System.StringComparison.OrdinalIgnoreCase)) continue;
            files.Add((directory + "/" + RelativePath.Replace('\\', '/'),
                Relocated(RelativePath, Bytes, baseDirectory, directory)));
        }

        files.Add((directory + "/mission.qvm",
            Rewrite(baseScript, arguments =>
            {
                arguments[IdArgument] = new QscIntLiteral(id);
                arguments[NameArgument] = new QscStringLiteral(name);
                // The new mission is left without a successor. Only the previous mission is
                // repointed, and that happens below.
                arguments[NextArgument] = new QscSymbol("MISSION_NEXT_MISSION_UNDEFINED");
                arguments[DirectoryArgument] = new QscStringLiteral(directory);
                // The level-pack directory is given the same path as the mission directory.
                arguments[LevelPackDirectoryArgument] = new QscStringLiteral(directory);
            })));

        // The previous mission's script is rewritten in its own directory. Only its next-mission
        // argument changes, and it is set to the new id.
        if (previous is { } earlier)
            files.Add((earlier.Directory.Replace('\\', '/').TrimEnd('/') + "/mission.qvm",
                Rewrite(earlier.Script, arguments => arguments[NextArgument] = new QscIntLiteral(id))));
        return files;
    }

    /// <summary>Another mission's files, with the level directory it is stored under pointed at this one's.</summary>
    private static byte[] Relocated(string relative, System.ReadOnlyMemory<byte> bytes, string baseDirectory, string directory)
    {
        // Files other than .res are copied unchanged.
        if (!relative.EndsWith(".res", System.StringComparison.OrdinalIgnoreCase)) return [.. bytes.ToArray()];
        // The separators of the two are incidental, so they are folded together first.
        string old = baseDirectory.Replace('\\', '/').TrimEnd('/') + "/";

        IresArchive archive;
        try { archive = IresArchive.Read(bytes); }
        catch (IlffFormatException) { return [.. bytes.ToArray()]; }

        bool changed = false;
        var entries = new List<IresWriter.Entry>();
        foreach (IresEntry entry in archive.Entries)
        {
            string name = entry.Name;
            // The search runs on a normalised copy, but the splice is done on the original name.
            // This works because replacing a separator keeps the length, so the index still lines
            // up. Only the first match is replaced.
            int found = name.Replace('\\', '/').IndexOf(old, System.StringComparison.OrdinalIgnoreCase);
            if (found >= 0) { name = name[..found] + directory + "/" + name[(found + old.Length)..]; changed = true; }
            entries.Add(new IresWriter.Entry(name, entry.Kind, entry.Data));
        }
        // Rewritten only where something was pointed at the base: an archive holding none of its
        // directory's own paths is returned as it was, byte for byte.
        return changed ? IresWriter.Write(entries, 4) : [.. bytes.ToArray()];
    }

    /// <summary>An image decompiled, its one call's arguments changed, and compiled again.</summary>
    private static byte[] Rewrite(System.ReadOnlyMemory<byte> image, System.Action<QscExpression[]> change)
    {
        QscScript decompiled = QscDecompiler.Decompile(image);
        // Anything other than a single DefineMission statement with the expected number of
        // arguments is refused, so no other statements can be lost.
        if (decompiled.Statements is not [QscExpressionStatement { Expression: QscCall { Name: DefineFunction } call }]
            || call.Arguments.Count != ArgumentCount)
            throw new System.ArgumentException($"A mission script is one {DefineFunction} call of {ArgumentCount} arguments.", nameof(image));

        QscExpression[] arguments = [.. call.Arguments];
        change(arguments);

        // Compiled with the source's stack size, locals and file info.
        QscScript edited = new([new QscExpressionStatement(new QscCall(DefineFunction, arguments))], decompiled.Version)
        {
            RequestedStackSizeBytes = decompiled.RequestedStackSizeBytes,
            RequestedMaxLocals = decompiled.RequestedMaxLocals,
            FileInfo = decompiled.FileInfo,
        };
        return QscCompiler.Compile(edited);
    }
}
