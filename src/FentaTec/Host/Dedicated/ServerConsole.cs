/*
 * Turns each line typed at a dedicated server into calls on an IServerControl and returns the
 * reply as a list of lines. Execute splits the line into words, picks a handler by the lower-cased
 * first word, and falls back to treating that word as a server setting. Commands that name a
 * player (kick, ban) resolve it through TryFind first, then act on the player's slot. The class
 * holds only the control it was given, so all server state is read and changed through it.
 */
using System.Globalization;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Host.Multiplayer;

namespace FentaTec.Host.Dedicated;

/// <summary>The words a dedicated server types, and the answers it gives.</summary>
public sealed class ServerConsole
{
    private readonly IServerControl server;

    /// <summary>
    /// Every command goes through this control; the console keeps nothing between calls.
    /// </summary>
    public ServerConsole(IServerControl server) => this.server = server;

    /// <summary>The commands, in the order a player reads them.</summary>
    public static readonly IReadOnlyList<string> Help =
    [
        "status                         the server, its map and its players",
        "say <text>                     tell every player",
        "kick <player> [reason]         put a player out",
        "where                          every player's team, place, health and gun",
        "tp <player> <other> [metres]   put a player in front of another, facing it (5 m)",
        "sv_shotlog 0|1                 log every round a player fires at the others (on)",
        "mp_buytime <seconds>           how long a round's buy time lasts, from the next round (20; 0 for none)",
        "mp_timelimit <minutes>         how long a deathmatch lasts, from the next map (0 for the mode's ten)",
        "mp_roundendtime <seconds>      a round's result shown before the next (5); mp_bombendtime after a blast (10)",
        "mp_moneystart|mp_moneycap <$>  start money (1000) and the most a player holds (15000)",
        "mp_moneykill|mp_moneyteamkill  pay for a kill (800) and the fine for a team kill (4000)",
        "mp_moneywin|mp_moneylose <$>   a round's pay to its winners (1250) and losers (750)",
        "mp_moneyplant <$>              the bomb planter's pay (300)",
        "<setting>                      a setting's value, range and what it does",
        "ban <player> [minutes] [reason] put a player out and keep its key out (0 or none: for ever)",
        "unban <name|id>                lift a ban",
        "bans                           the bans in force",
        "map <mission> [mode]           go on to a mission now",
        "next                           go on to the rotation's next map",
        "endmatch                       decide the match now; the players vote the next map",
        "mode <mode>                    play a mode from the next map",
        "rotation                       the maps played in turn",
        "demo_save [name]               save the session so far as a demo in demos/ (record_demos 1)",
        "quit                           stop the server",
    ];

    /// <summary>One line typed at the server; the answer, one line apiece.</summary>
    public IReadOnlyList<string> Execute(string line)
    {
        // A null line is read as empty. A blank line gets no reply at all rather than an error.
        string[] words = ServerConfig.Words(line ?? string.Empty);
        if (words.Length == 0)
        {
            return [];
        }

        // Commands match in any letter case. The setting fallback below passes the word as typed,
        // so letter case there is left to ServerConfig.
        string command = words[0].ToLowerInvariant();

        // Everything after the command is one value, whatever it holds.
        string rest = words.Length > 1 ? string.Join(' ', words[1..]) : string.Empty;

        // Arms are tried in order, and the when guards send a command that lacks its argument on
        // down the list. Unless a setting has that name, "kick" alone gets the unknown-command
        // reply. For tp, a fourth word that parses is clamped to 0.5–100 metres, so "tp a b 500"
        // uses 100; a missing or unparsable one uses 5.
        IReadOnlyList<string> answer = command switch
        {
            "help" or "?" => Help,
            "status" => Status(),
            "say" when rest.Length > 0 => Said(rest),
            "kick" when words.Length > 1 => Kick(words[1], words.Length > 2 ? string.Join(' ', words[2..]) : "kicked by the server"),
            "ban" when words.Length > 1 => BanPlayer(words),
            "unban" when words.Length > 1 => server.Bans.Remove(words[1]) is { } ban ? [$"Lifted the ban on {ban.Name} ({ban.PlayerId})."] : ["No ban on '" + words[1] + "'."],
            "bans" => Bans(),
            "map" when words.Length > 1 => Map(words),
            "where" => server.Where() is { Count: > 0 } positions ? positions : ["No one is playing."],
            "tp" when words.Length > 2 => [server.Teleport(words[1], words[2],
                words.Length > 3 && double.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double set) ? Math.Clamp(set, 0.5, 100) : 5)],
            "endmatch" => EndMatch(),
            "next" => server.NextMap() is { } entry ? [$"Going on to mission {entry.Mission} ({ModeOf(entry)})."] : ["There is no rotation; use map <mission> [mode]."],
            "mode" when words.Length > 1 => server.UseMode(words[1])
                ? [words[1].ToLowerInvariant() + " is played from the next map."]
                : [$"'{words[1]}' is not a mode: {string.Join(", ", GameModes.All)}."],
            "rotation" => Rotation(),
            "demo_save" => SaveDemo(words.Length > 1 ? words[1] : null),
            "quit" or "exit" or "stop" => Quit(),
            _ when ServerConfig.ServerSetting(words[0]) is { } setting => Setting(setting, words.Length > 1 ? words[1] : null),
            _ => ["Unknown command or missing argument: " + words[0] + ". Type help."],
        };

        return answer;
    }

    /// <summary>Change one setting, or answer what it is set to and what it does: a setting with
    /// nothing after it is read, one with a value is written.</summary>
    private static string[] Setting(FentaTec.Core.Configuration.ICVar setting, string? value)
    {
        // Read form: two lines, the value with its default (plus the range when one exists), then
        // the help text.
        if (value is null)
        {
            return [$"{setting.Name} is {setting.ValueText} (default {setting.DefaultText}{(setting.RangeText.Length > 0 ? ", " + setting.RangeText : string.Empty)}).", setting.Help];
        }

        // Write form: a rejection with no reason from the setting gets a generic one.
        return setting.TrySetText(value, out string? problem)
            ? [setting.Name + " is " + setting.ValueText + "."]
            : [setting.Name + ": " + (problem ?? "not a value it takes") + "."];
    }

    /// <summary>`demo_save` — write the session recording so far into <c>demos/</c> under the server's
    /// directory, under a name the player gives or one stamped with the time.</summary>
    private string[] SaveDemo(string? name)
    {
        // The stamp uses local time in a fixed invariant format, so names sort by when they were
        // saved.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        // Characters not allowed in file names are dropped. A name made only of them leaves just
        // the extension.
        string titled = string.Concat((name ?? stamp).Split(Path.GetInvalidFileNameChars()));
        // The file goes under the program's own directory, not the working directory. The
        // extension is added unless already present in any case.
        string path = Path.Combine(AppContext.BaseDirectory, "demos", titled.EndsWith(".oidemo", StringComparison.OrdinalIgnoreCase) ? titled : titled + ".oidemo");
        // A null result means the demo was written; any other value is the reason it was not.
        string? failed = server.SaveDemo(path);
        return failed is null ? [$"Saved {path}."] : [$"Not saved: {failed}."];
    }

    /// <summary>The player a name or a number meant; <c>#</c> plus the slot the roster shows works
    /// when two share a name.</summary>
    /// <remarks>A slot is the roster's stable name: the list shifts as players join and
    /// leave, so `kick #3` means the same player as the <c>#3</c> that <c>status</c> showed.</remarks>
    public bool TryFind(string who, out ServerPlayer player, out string problem)
    {
        IReadOnlyList<ServerPlayer> players = server.Players;
        player = default;
        problem = string.Empty;
        // Only "#" followed by an integer is a slot lookup. "#abc" falls through to name matching.
        if (who.StartsWith('#') && int.TryParse(who.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot))
        {
            // The match is on Slot, not on the player's place in the list.
            int at = players.ToList().FindIndex(p => p.Slot == slot);
            if (at >= 0) { player = players[at]; return true; }
            problem = $"No player in slot {slot}.";
            return false;
        }

        // An exact name wins over a shared prefix: "Ann" meaning the player named Ann, not a
        // longer "Anna".
        ServerPlayer[] named = [.. players.Where(p => string.Equals(p.Name, who, StringComparison.OrdinalIgnoreCase))];
        // Prefix matching is used only when no name matches exactly.
        ServerPlayer[] matches = named.Length > 0 ? named : [.. players.Where(p => p.Name.StartsWith(who, StringComparison.OrdinalIgnoreCase))];
        // Only a single match counts. Two players sharing the exact name are as ambiguous as two
        // prefixes.
        if (matches.Length == 1)
        {
            player = matches[0];
            return true;
        }

        // For "an" with Anna in slot 2 and Andy in slot 5, the reply is "'an' could be Anna (#2),
        // Andy (#5); name one by #slot."
        problem = matches.Length == 0 ? "No player called '" + who + "'." : $"'{who}' could be {string.Join(", ", matches.Select(p => $"{p.Name} (#{p.Slot})"))}; name one by #slot.";
        return false;
    }

    private string[] Status()
    {
        // The header line comes first, then one line per player.
        List<string> lines =
        [
            $"{server.Name}  ·  mission {server.Map}  ·  {server.Mode}  ·  {server.Players.Count}/{server.MaxPlayers} players",
        ];
        // Players are listed by slot, the same numbers TryFind accepts after "#".
        foreach (ServerPlayer player in server.Players.OrderBy(p => p.Slot))
        {
            // Fixed column widths keep the rows aligned for players whose names are up to 20
            // characters long.
            lines.Add($"  #{player.Slot,-3} {player.Name,-20} team {player.Team,2}  {player.Kills,3}/{player.Deaths,-3}  {player.Ping,4} ms  {player.PlayerId}");
        }

        return [.. lines];
    }

    private string[] Said(string text)
    {
        // The reply echoes the text so the operator sees what was sent.
        server.Say(text);
        return ["Said: " + text];
    }

    private string[] Kick(string who, string reason)
    {
        if (!TryFind(who, out ServerPlayer player, out string problem))
        {
            return [problem];
        }

        // Removal is by slot, which stays tied to the player while others join and leave.
        server.Remove(player.Slot, reason);
        return [$"Kicked {player.Name}: {reason}."];
    }

    private string[] BanPlayer(string[] words)
    {
        if (!TryFind(words[1], out ServerPlayer player, out string problem))
        {
            return [problem];
        }

        // next is where the reason begins. "ban Bob 30 spamming" gives 30 minutes and the reason
        // "spamming". "ban Bob cheating" gives 0, a ban for ever, with the reason "cheating".
        int next = 2;
        double minutes = 0;
        if (words.Length > 2 && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double given))
        {
            // Zero or negative is "ban for ever"; the words after it are the reason, so the line
            // reads as it sounds.
            minutes = Math.Max(0, given);
            next = 3;
        }

        string reason = words.Length > next ? string.Join(' ', words[next..]) : "banned by the server";
        // An empty key leaves nothing to ban, so the player is only removed.
        if (player.PlayerId.Length == 0)
        {
            server.Remove(player.Slot, reason);
            return [player.Name + " has no verified key to ban; kicked instead."];
        }

        // The key is banned, and the player's address too when there is one.
        Ban ban = server.Bans.Add(player.PlayerId, player.Name, minutes, reason);
        // The address ban carries the same length and reason as the key ban.
        if (player.AddressId.Length > 0)
        {
            server.Bans.Add(player.AddressId, player.Name, minutes, reason);
        }

        // The dropped player hears why as it leaves — the same words the ban remembers.
        server.Remove(player.Slot, server.Bans.Check(ban.PlayerId) ?? reason);
        // The minutes use the format "0.#": 1.5 prints as "1.5" and 30 as "30".
        return [minutes > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Banned {player.Name} for {minutes:0.#} minutes: {reason}.")
            : $"Banned {player.Name}: {reason}."];
    }

    private string[] Bans()
    {
        // A ban with no end time prints as "for ever"; others print their end time labelled UTC.
        IReadOnlyList<Ban> bans = server.Bans.Bans;
        return bans.Count == 0
            ? ["No bans."]
            : [.. bans.Select(b => $"  {b.Name,-20} {b.PlayerId}  {(b.Until is { } until ? $"until {until:yyyy-MM-dd HH:mm} UTC" : "for ever")}  {b.Reason}")];
    }

    private string[] Map(string[] words)
    {
        // The mission must be an integer; anything else is refused before the server is asked.
        if (!int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mission))
        {
            return ["'" + words[1] + "' is not a mission number."];
        }

        string? mode = words.Length > 2 ? words[2] : null;
        // A null result means the change was accepted. The reply names the mode given, or else the
        // current one.
        string? problem = server.ChangeMap(mission, mode);
        return problem is null ? [$"Going on to mission {mission} ({mode ?? server.Mode})."] : [problem];
    }

    private string[] Rotation()
    {
        IReadOnlyList<RotationEntry> rotation = server.Rotation;
        // Entries are numbered from 1 in rotation order.
        return rotation.Count == 0
            ? ["No rotation: mission " + server.Map + " is played again."]
            : [.. rotation.Select((entry, i) => string.Create(CultureInfo.InvariantCulture, $"  {i + 1}. mission {entry.Mission}  {ModeOf(entry)}"))];
    }

    private string[] EndMatch()
    {
        // The server decides the match; the reply only reports it.
        server.EndMatch();
        return ["The match is decided; the players vote the next map."];
    }

    private string[] Quit()
    {
        // The reply is returned after the server has been told to stop.
        server.Quit();
        return ["Stopping."];
    }

    /// <summary>
    /// A rotation entry with an empty mode is played in the server's current mode.
    /// </summary>
    private string ModeOf(RotationEntry entry) => entry.Mode.Length > 0 ? entry.Mode : server.Mode;
}
