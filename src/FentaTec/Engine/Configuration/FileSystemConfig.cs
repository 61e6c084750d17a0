using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;

namespace FentaTec.Engine.Configuration;

/// <summary>
/// The parsed <c>filesys.cfg</c> mounts, in the order they register.
/// </summary>
public sealed class FileSystemConfig
{
    /// <summary>
    /// The conventional file name of the startup configuration, next to the executable.
    /// </summary>
    public const string DefaultFileName = "filesys.cfg";

    private FileSystemConfig(ReadOnlyCollection<KeyValuePair<string, string>> aliases)
    {
        Aliases = aliases;
    }

    /// <summary>
    /// Gets the alias name and relative target of each mount, in file order.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Aliases { get; }

    /// <summary>
    /// Gets the startup mounts a title wants when it ships no <c>filesys.cfg</c>: the superset
    /// of the retail discs' five.
    /// </summary>
    /// <param name="layout">The title's data location policy.</param>
    /// <returns>The aliases, in registration order.</returns>
    public static FileSystemConfig CreateDefault(ITitleDataLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return new FileSystemConfig(new ReadOnlyCollection<KeyValuePair<string, string>>([.. layout.StartupAliases]));
    }

    /// <summary>
    /// Parses the text of a <c>filesys.cfg</c>; lines are <c>ALIAS: = relative/path</c>, and
    /// the first whitespace-delimited token starting with <c>#</c> or <c>;</c> ends the line.
    /// </summary>
    /// <param name="text">The file's text.</param>
    /// <returns>The configuration.</returns>
    /// <exception cref="FileSystemConfigException">A line is not an <c>ALIAS= path</c> pair.</exception>
    public static FileSystemConfig Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var aliases = new List<KeyValuePair<string, string>>();

        int lineNumber = 0;
        // Splitting on '\n' alone leaves a '\r' on CRLF lines; the Trim below removes it. Line
        // numbers count from 1.
        foreach (string raw in text.Split('\n'))
        {
            lineNumber++;

            string line = StripComment(raw).Trim();
            if (line.Length == 0)
                continue;

            // Only the first '=' separates name from target, so a target may itself contain '='.
            int separator = line.IndexOf('=', StringComparison.Ordinal);
            if (separator < 0)
                throw new FileSystemConfigException($"Line {lineNumber}: expected '<ALIAS:> = <target>', got '{line}'.");

            string name = line[..separator].Trim();
            string target = line[(separator + 1)..].Trim();

            // An alias needs at least one character before its trailing colon, so a bare ":" is
            // rejected.
            if (name.Length < 2 || name[^1] != ':')
                throw new FileSystemConfigException($"Line {lineNumber}: '{name}' is not an alias name; alias names end with '{':'}'.");

            if (target.Length == 0)
                throw new FileSystemConfigException($"Line {lineNumber}: the alias '{name}' has no target.");

            // Duplicate aliases are kept in order, not merged; ApplyTo sets each one in turn.
            aliases.Add(new KeyValuePair<string, string>(name, target));
        }

        return new FileSystemConfig(new ReadOnlyCollection<KeyValuePair<string, string>>(aliases));
    }

    /// <summary>
    /// Loads a configuration file, or builds the title default when the file does not exist.
    /// </summary>
    /// <param name="path">The file's path.</param>
    /// <param name="layout">Supplies the default when the file is absent.</param>
    /// <returns>The configuration.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> or <paramref name="layout"/> is <see langword="null" />.</exception>
    public static FileSystemConfig LoadOrDefault(string path, ITitleDataLayout layout)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(layout);
        // Only a missing file falls back to the default; a file that exists but is malformed
        // throws.
        if (!File.Exists(path))
            return CreateDefault(layout);

        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Registers each mount's alias on a file system, in file order.
    /// </summary>
    /// <param name="fileSystem">The file system to mount into.</param>
    /// <exception cref="ArgumentNullException"><paramref name="fileSystem"/> is <see langword="null" />.</exception>
    public void ApplyTo(VirtualFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        foreach (var (aliasName, target) in Aliases)
            fileSystem.SetAlias(aliasName, target);
    }

    private static string StripComment(string line)
    {
        // '#' ends the line wherever it appears, even inside a target, unlike ';'.
        int hash = line.IndexOf('#', StringComparison.Ordinal);
        if (hash >= 0)
            return line[..hash];

        // ';' opens a comment only where the original's strtok_r would end a token there: at a
        // token start, blank-delimited (';' itself is not a delimiter). Path targets may contain
        // ';', so an inline ';' must stay.
        int semicolon = line.IndexOf(';', StringComparison.Ordinal);
        // A ';' at the line start or after a blank ends the line; any other ';' is kept in the
        // text.
        while (semicolon >= 0)
        {
            if (semicolon == 0 || char.IsWhiteSpace(line[semicolon - 1]))
                return line[..semicolon];
            semicolon = line.IndexOf(';', semicolon + 1);
        }

        return line;
    }
}
