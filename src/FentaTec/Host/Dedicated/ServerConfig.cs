using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Net.Rooms;

namespace FentaTec.Host.Dedicated;

/// <summary>
/// One rotation entry: the mission to play next and the gametype it is played in.
/// <see cref="Mode"/> is empty when the line names none.
/// </summary>
public readonly record struct RotationEntry(int Mission, string Mode);

/// <summary>
/// <c>server.cfg</c>: the dedicated host's own settings - a name, a cap, the
/// doors it opens - as text lines an administrator edits.
/// </summary>
public sealed record ServerConfig
{
    public const string DefaultFileName = "server.cfg";

    public string Name { get; init; }
    public int Port { get; init; }
    public int MaxPlayers { get; init; }
    public int MaxPerAddress { get; init; }
    public string Password { get; init; }
    public string RconPassword { get; init; }
    public string Motd { get; init; }
    public string Region { get; init; }
    public bool Public { get; init; }
    public bool Room { get; init; }
    public Uri Master { get; init; }
    public int IdleKickSeconds { get; init; }
    public bool RecordDemos { get; init; }
    public string BansFile { get; init; }
    public string LogFile { get; init; }
    public IReadOnlyList<RotationEntry> Rotation { get; init; }

    public ServerConfig()
    {
        Name = "FentaTec server";
        Port = 26001;
        MaxPlayers = 16;
        MaxPerAddress = 4;
        Password = string.Empty;
        RconPassword = string.Empty;
        Motd = string.Empty;
        Region = string.Empty;
        Public = true;
        Room = true;
        Master = RoomTransport.DefaultMaster;
        BansFile = "bans.json";
        LogFile = "server.log";
        Rotation = Array.Empty<RotationEntry>();
    }

    /// <summary>From a file, whose <b>absence is not an error</b> - a server that has
    /// never been configured is one that should start with its defaults.</summary>
    public static ServerConfig Load(string path, List<string> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);
        // A missing file yields the defaults with no problem recorded; a file that exists but
        // cannot be read still throws.
        return File.Exists(path) ? Parse(File.ReadAllLines(path), problems) : new ServerConfig();
    }

    /// <summary>
    /// From its lines, every one of which is either one of these or a
    /// server-behaviour cvar <b>the game</b> declares. A line that is neither is a
    /// mistake made visible, not one guessed at.
    /// </summary>
    public static ServerConfig Parse(IEnumerable<string> lines, List<string> problems)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(problems);
        ServerConfig c = new();
        List<RotationEntry> rotation = new();
        // Counted before the blank check so reported line numbers match the file, blank and
        // comment lines included.
        int number = 0;
        foreach (string raw in lines)
        {
            number++;
            string[] words = Words(raw);
            if (words.Length == 0)
                continue;
            // Keys match case-insensitively; values keep their case except region and a map's
            // mode.
            string key = words[0].ToLowerInvariant();
            string value = words.Length > 1 ? words[1] : string.Empty;
            bool understood = true;
            switch (key)
            {
                case "name" or "hostname":
                    c = c with { Name = value };
                    break;
                // A port outside 1..65535 or not a number fails the guard, falls to default and is
                // reported as not understood, leaving the default port in place.
                case "port" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port is > 0 and < 65536:
                    c = c with { Port = port };
                    break;
                // Player caps run from 1 to 32; a per-address cap may be 0.
                case "maxplayers" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int max) && max is >= 1 and <= 32:
                    c = c with { MaxPlayers = max };
                    break;
                case "maxperaddress" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap) && cap is >= 0 and <= 32:
                    c = c with { MaxPerAddress = cap };
                    break;
                case "password":
                    c = c with { Password = value };
                    break;
                case "rcon_password":
                    c = c with { RconPassword = value };
                    break;
                // The guard binds only to idle_kick: afk_kick matches with any value, so a bad
                // afk_kick value falls out with IdleKickSeconds untouched because the pattern
                // variable is unused there, while the guard applies to the whole pattern.
                case "afk_kick" or "idle_kick" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idle) && idle >= 0:
                    c = c with { IdleKickSeconds = idle };
                    break;
                case "motd":
                    c = c with { Motd = value };
                    break;
                case "region":
                    c = c with { Region = value.ToLowerInvariant() };
                    break;
                case "public":
                    // An unrecognised flag word still sets the flag to false and is reported, so
                    // "public maybe" closes the server.
                    understood = Flag(value, out bool open);
                    c = c with { Public = open };
                    break;
                case "room":
                    understood = Flag(value, out bool room);
                    c = c with { Room = room };
                    break;
                case "record_demos":
                    understood = Flag(value, out bool record);
                    c = c with { RecordDemos = record };
                    break;
                // Only absolute http or https addresses replace the master; anything else is
                // reported and the default stays.
                case "master" when Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
                    && uri.Scheme is "https" or "http":
                    c = c with { Master = uri };
                    break;
                case "bans":
                    c = c with { BansFile = value };
                    break;
                case "log":
                    c = c with { LogFile = value };
                    break;
                case "map":
                    // A mission must be a positive integer; a third word must be one of the known
                    // gametypes, and with no third word the entry's mode is empty.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mission) || mission <= 0
                        || words.Length >= 3 && !GameModes.All.Contains(words[2], StringComparer.OrdinalIgnoreCase))
                    {
                        understood = false;
                        break;
                    }
                    // Every map line appends, so the rotation follows file order and repeats are
                    // kept.
                    rotation.Add(new RotationEntry(mission, words.Length > 2 ? words[2].ToLowerInvariant() : string.Empty));
                    break;
                default:
                    // A name the game declares as a server setting is set on the cvar itself, not
                    // on this record, so parsing has that side effect even if the result is thrown
                    // away.
                    if (ServerSetting(key) is { } cvar)
                    {
                        if (!cvar.TrySetText(value, out string? refusal))
                            problems.Add($"line {number}: {key}: {refusal ?? "not a value it takes"}");
                        break;
                    }
                    understood = false;
                    break;
            }
            if (!understood)
                problems.Add($"line {number}: '{raw.Trim()}' is not understood");
        }
        // Last one wins for every repeated key except map, which accumulates.
        return c with { Rotation = rotation };
    }

    /// <summary>The server-behaviour cvar <paramref name="name"/>, or <c>null</c>.</summary>
    internal static ICVar? ServerSetting(string name) =>
        NetCVars.ServerSettings.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Its whitespace-separated words, where <c>#</c> and <c>//</c> open a comment that
    /// runs to the end of the line. One exception: a <c>#</c> inside a later word
    /// stays part of it, because a password is as likely to carry one as not.
    /// </summary>
    internal static string[] Words(string line)
    {
        List<string> words = new();
        int i = 0;
        while (i < line.Length)
        {
            char c = line[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            // A hash opens a comment when it is the first word, or when it stands alone before
            // whitespace or the line's end; so "password ab#c" keeps ab#c but "name x #" drops the
            // trailing hash. A double slash always opens one, even inside a later word.
            if (c is '#' && (words.Count == 0 || i + 1 >= line.Length || char.IsWhiteSpace(line[i + 1]))
                || c is '/' && i + 1 < line.Length && line[i + 1] is '/')
                break;
            if (c is '"')   // quoted so a password can carry a space
            {
                int close = line.IndexOf('"', i + 1);
                // An unclosed quote runs to the end of the line; a quote mid-word does not start a
                // quoted word.
                int end = close < 0 ? line.Length : close;
                words.Add(line[(i + 1)..end]);
                // Resumes past the closing quote, so text glued to it, as in "a b"c, begins a new
                // word.
                i = end + 1;
                continue;
            }
            int start = i;
            while (i < line.Length && !char.IsWhiteSpace(line[i]))
                i++;
            words.Add(line[start..i]);
        }
        return words.ToArray();
    }

    static bool Flag(string value, out bool flag)
    {
        // Only these lowercase words are accepted; "True" or "ON" count as not understood.
        flag = value is "1" or "true" or "yes" or "on";
        return flag || value is "0" or "false" or "no" or "off";
    }
}
