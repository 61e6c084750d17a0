/*
 * Turns a command line into multiplayer settings in a single pass. Flags are matched
 * case-insensitively, and the ones that take a value consume the token that follows them. Any
 * token that is not a recognised flag is kept, in order, in rest for the caller to parse. A flag
 * that is absent keeps its default, and a flag given twice keeps its last value. The port is
 * range-checked only after the whole command line has been read.
 */
using System.Globalization;

namespace FentaTec.Host.Multiplayer;

/// <summary>
/// Multiplayer options, over whatever the game itself was started with.
/// </summary>
public sealed record SessionArguments(
    string? Connect, bool Listen, int Port,
    string PlayerName, string ServerName, int MaxPlayers, string Password, string Mode,
    string? Join = null, bool Host = false, bool Public = false, string Skin = "", string? Demo = null)
{
    /// <summary>The default UDP port a server listens on.</summary>
    public const int DefaultPort = 26001;

    /// <summary>Read the options out of a command line; whatever they are not is left in rest.</summary>
    public static SessionArguments Parse(string[] args, out string[] rest)
    {
        ArgumentNullException.ThrowIfNull(args);
        string? connect = null;
        var listen = false;
        var port = DefaultPort;
        var playerName = "Jones";
        var serverName = "FentaTec server";
        var maxPlayers = 32;
        var password = string.Empty;
        var mode = "objective";
        string? join = null;
        var host = false;
        var @public = false;
        var skin = string.Empty;
        string? demo = null;
        var remaining = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Value increments the shared loop index, so the loop's own i++ then steps past the
            // consumed value; for "-port 27000 -x", Value reads "27000", and "-x" goes to rest.
            string Value()
            {
                // A value flag in last position throws here, and no value is read from beyond the
                // end.
                if (i + 1 >= args.Length) throw new ArgumentException(arg + " needs a value.");
                // Whatever token follows is taken as the value, even if it looks like a flag:
                // "-name -host" sets the name to "-host".
                return args[++i];
            }
            // Invariant upper-casing makes "-Port" and "-PORT" match regardless of the current
            // culture.
            switch (arg.ToUpperInvariant())
            {
                case "-CONNECT": connect = Value(); break;
                case "-LISTEN": listen = true; break;
                case "-HOST": host = true; break;
                case "-SKIN": skin = Value(); break;
                case "-PUBLIC": @public = true; break;
                case "-JOIN": join = Value(); break;
                // Text that is not a number, or that overflows an int, makes int.Parse throw.
                case "-PORT": port = int.Parse(Value(), CultureInfo.InvariantCulture); break;
                case "-NAME": playerName = Value(); break;
                case "-SERVERNAME": serverName = Value(); break;
                // Unlike the port, an out-of-range count is clamped rather than rejected: "100"
                // becomes 32 and "0" becomes 1.
                case "-MAXPLAYERS": maxPlayers = Math.Clamp(int.Parse(Value(), CultureInfo.InvariantCulture), 1, 32); break;
                case "-PASSWORD": password = Value(); break;
                case "-MODE": mode = Value(); break;
                case "-PLAYDEMO": demo = Value(); break;
                default: remaining.Add(arg); break;
            }
        }
        // The check also covers the default, so only an explicit "-port 0" or "-port 70000" fails.
        if (port is < 1 or > 65535) throw new ArgumentException("-port must be 1-65535.");
        rest = remaining.ToArray();
        return new SessionArguments(connect, listen, port, playerName, serverName, maxPlayers, password, mode,
            join, host, @public, skin, demo);
    }

    /// <summary>The option lines, for the help text.</summary>
    public const string Usage = """
Multiplayer options:
  -host                   host a room on the mission being played; friends join by its code
  -public                 list the hosted room in the server browser
  -skin <id>              the look played in co-op: jones, anya, ekk, priboi, ...
  -join <code>            join a room by its code
  -connect <host[:port]>  join a server by address (LAN or dedicated)
  -listen                 host a listen server on a UDP port, for LAN
  -port <n>               UDP port a server listens on (default 26001)
  -name <text>            player name (default Jones)
  -servername <text>      name shown in the server list
  -maxplayers <n>         most clients at once, 1-32 (default 32)
  -password <text>        password a server requires, or a client gives
  -mode <text>            game mode (default objective)
  -playdemo <file>        play a saved demo back, walking the level as a ghost
""";
}
