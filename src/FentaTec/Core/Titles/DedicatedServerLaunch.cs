using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace FentaTec.Core.Titles;

/// <summary>
/// The settings of a hosted server: written out as the server's own configuration file and handed to
/// the headless server executable, which runs as a child process the caller owns and stops with
/// <see cref="Stop"/>.
/// </summary>
public sealed record DedicatedServerLaunch
{
    /// <summary>The headless server binary's file name, beside the game executable.</summary>
    public const string ExecutableName = "FentaTec.Server";

    /// <summary>The title, passed to the server as <c>-title</c>.</summary>
    public required string Title { get; init; }

    /// <summary>What the server is called on the browser.</summary>
    public required string Name { get; init; }

    public required int Port { get; init; }

    public required int MaxPlayers { get; init; }

    /// <summary>Empty for an open server. Written into a file readable by this user, not a secret.</summary>
    public string Password { get; init; } = string.Empty;

    /// <summary>Empty disables remote administration, as the game's own does.</summary>
    public string RconPassword { get; init; } = string.Empty;

    public required int Mission { get; init; }

    public required string Mode { get; init; }

    /// <summary>Empty leaves the region out of the configuration.</summary>
    public string Region { get; init; } = string.Empty;

    /// <summary>
    /// The host's own opening-menu <i>Public Host</i>, so there is no default for it.
    /// </summary>
    public required bool Public { get; init; }

    /// <summary>Written as <c>room</c>; on by default.</summary>
    public bool Room { get; init; } = true;

    /// <summary>
    /// Where the game's files are. Empty starts the server without <c>-game</c>; otherwise the folder is
    /// passed to it.
    /// </summary>
    public string GamePath { get; init; } = string.Empty;

    /// <summary>
    /// The title's own folder under the user directory, where the server's configuration is written.
    /// </summary>
    public static string FolderFor(string title) =>
        Path.Combine(Configuration.SettingsPaths.GetUserDirectory(), "server", title);

    /// <summary>
    /// Writes one "key value" line per setting.
    /// </summary>
    private static void Line(StringBuilder text, string key, string value) =>
        text.Append(key).Append(' ').AppendLine(value);

    /// <summary>
    /// The server's configuration document, rebuilt from these fields each time. Every key but an empty
    /// region is written; names and passwords are quoted, with double quotes in them turned into single
    /// ones.
    /// </summary>
    public string ToConfig()
    {
        StringBuilder text = new();
        text.AppendLine("# Written by FentaTec's Host server form; edit it there, or copy it and run the server by hand.");
        Line(text, "name", Quote(Name));
        Line(text, "port", Port.ToString(CultureInfo.InvariantCulture));
        // The count is clamped to 1 through 32 whatever was set, so 0 is written as 1 and 40 is
        // written as 32.
        Line(text, "maxplayers", Math.Clamp(MaxPlayers, 1, 32).ToString(CultureInfo.InvariantCulture));
        Line(text, "password", Quote(Password));
        Line(text, "rcon_password", Quote(RconPassword));
        // With no region set, the key is left out entirely rather than written with an empty
        // value.
        if (Region.Length > 0)
        {
            Line(text, "region", Region);
        }

        Line(text, "public", Public ? "1" : "0");
        Line(text, "room", Room ? "1" : "0");
        // The mission and mode go on one line separated by a space. For example, mission 3 in mode
        // dm is written as "map 3 dm". The invariant culture keeps the number free of local digit
        // grouping.
        Line(text, "map", string.Create(CultureInfo.InvariantCulture, $"{Mission} {Mode}"));
        return text.ToString();
    }

    /// <summary>
    /// The value sits inside double quotes, so any double quote in it is turned into a single quote
    /// to keep the quotes balanced. For example, Bob "the" Host is written as "Bob 'the' Host".
    /// </summary>
    private static string Quote(string value) =>
        '"' + value.Replace("\"", "'", StringComparison.Ordinal) + '"';

    /// <summary>
    /// The server executable: the one the <c>FENTATEC_SERVER</c> environment variable names first, then
    /// one beside <paramref name="besides"/>, then one in its <c>server</c> folder. Null when there is
    /// no copy.
    /// </summary>
    public static string? FindServer(string? besides)
    {
        string file = OperatingSystem.IsWindows() ? ExecutableName + ".exe" : ExecutableName;
        // Candidates are tried in order and the first file that exists wins. An environment
        // variable that is set but empty is skipped.
        foreach (string candidate in new[]
        {
            Environment.GetEnvironmentVariable("FENTATEC_SERVER"),
            besides is null ? null : Path.Combine(besides, file),
            besides is null ? null : Path.Combine(besides, "server", file),
        })
        {
            if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
            {
                // The path is made absolute, so a relative environment value still works after the
                // working directory changes.
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }

    /// <summary>
    /// Writes <see cref="ToConfig"/> as <c>server.cfg</c> into a folder of its own rather than beside the
    /// binary, and starts the server on it with standard input redirected.
    /// </summary>
    /// <param name="server">The executable to run; see <see cref="FindServer"/> to find one beside a host.</param>
    /// <param name="folder">Where its configuration goes; see <see cref="FolderFor"/>.</param>
    public Process Start(string server, string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(server);
        ArgumentException.ThrowIfNullOrEmpty(folder);

        Directory.CreateDirectory(folder);
        string config = Path.Combine(folder, "server.cfg");
        // The file is overwritten on every start, so hand edits made to it are lost unless they
        // are made through these fields.
        File.WriteAllText(config, ToConfig());

        // Shell execution is off, because redirecting standard input requires it to be off.
        ProcessStartInfo start = new(server)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
        };
        start.ArgumentList.Add("-config");
        start.ArgumentList.Add(config);
        start.ArgumentList.Add("-title");
        start.ArgumentList.Add(Title);
        // Only a non-empty game path adds -game. An empty one leaves the server to locate the game
        // by itself.
        string gamePath = GamePath;
        if (gamePath is { Length: > 0 })
        {
            start.ArgumentList.Add("-game");
            start.ArgumentList.Add(gamePath);
        }

        // Process.Start can return null without throwing. That case is turned into an exception so
        // callers always get a running process.
        return Process.Start(start)
            ?? throw new InvalidOperationException($"{server} did not start.");
    }

    /// <summary>
    /// Asks the server to leave, and takes it down if it will not. <c>quit</c> reads off standard
    /// input, which is why <see cref="Start"/> redirects it.
    /// </summary>
    public static void Stop(Process process, int graceMilliseconds = 3000)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            // A process that has already exited needs no quit. Writing to its input would only
            // fail.
            if (process.HasExited)
            {
                return;
            }

            // The server reads quit from its standard input. This only works because Start
            // redirected that input; without the redirect, StandardInput throws and the process is
            // never asked to leave.
            process.StandardInput.WriteLine("quit");
            process.StandardInput.Flush();
            // If the process has not exited within the grace period, the whole process tree is
            // killed.
            if (!process.WaitForExit(graceMilliseconds))
            {
                process.Kill(true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            // Already gone, and that is the outcome looked for.
        }
    }
}
