using FentaTec.Core.Configuration;

namespace FentaTec.Game.Multiplayer;

/// <summary>The console variables of the multiplayer game.</summary>
/// <remarks>
///     <see cref="TimeLimit"/> is quoted in minutes; the buying time and the two
///     round-ending times in seconds. Money is quoted in dollars; <see cref="WithMoney"/>
///     takes a match's rules' money off these. <see cref="MoneyTeamKill"/> is quoted
///     here as the fine it is: how much is taken off a player for a team kill.
/// </remarks>
[CVarContainer]
public static class NetCVars
{
    /// <summary>Whether the host's connection to each player is shown in the match (net_graph).</summary>
    public static readonly BoolCVar NetGraph = CVar.Bool(
        "net_graph",
        false,
        CVarOptions.None,
        "Shows the connection in a multiplayer session: round trip, jitter, loss, rates, snapshots, interpolation, corrections.");

    /// <summary>Whether the host's shot log is kept - every round fired, what it struck, and whose body was cast for it (sv_shotlog).</summary>
    public static readonly BoolCVar ShotLog = CVar.Bool(
        "sv_shotlog",
        true,
        CVarOptions.None,
        "Logs every round a player fires: what it struck, and for each other player whether its body was cast, met or skipped, and how near the round passed its chest.");

    /// <summary>Whether a server keeps a recording of every session it hosts, for demo_save to save (sv_recorddemo).</summary>
    public static readonly BoolCVar HostRecord = CVar.Bool(
        "sv_recorddemo",
        true,
        CVarOptions.None,
        "Keeps a recording of every session this game hosts, from its start (up to 128 MB), so demo_save can save it. Off for a server short of memory.");

    /// <summary>How long a match's round runs, in minutes (mp_timelimit): zero for the mode's own ten.</summary>
    public static readonly NumericCVar<float> TimeLimit = CVar.Float(
        "mp_timelimit",
        0.0f,
        0.0f,
        120.0f,
        CVarOptions.None,
        "How long a team deathmatch or free-for-all lasts on a server this game hosts, in minutes; 0 for the mode's own ten. Read when a match starts on a new map.");

    /// <summary>How long players may buy in a search and destroy round, in seconds, once the freeze time passes (mp_buytime).</summary>
    public static readonly NumericCVar<float> BuyTime = CVar.Float(
        "mp_buytime",
        20.0f,
        0.0f,
        300.0f,
        CVarOptions.None,
        "How long players may buy in a search and destroy round on a server this game hosts, in seconds after the freeze time; 0 for no buying. Read as each round begins.");

    /// <summary>How long a round's result is shown before the next begins, in seconds (mp_roundendtime).</summary>
    public static readonly NumericCVar<float> RoundEndTime = CVar.Float(
        "mp_roundendtime",
        5.0f,
        1.0f,
        60.0f,
        CVarOptions.None,
        "How long a round's result is shown before the next round begins in search and destroy and elimination on a server this game hosts, in seconds. Read as each round begins.");

    /// <summary>How long a round the bomb ended is shown before the next begins, in seconds (mp_bombendtime).</summary>
    public static readonly NumericCVar<float> BombEndTime = CVar.Float(
        "mp_bombendtime",
        10.0f,
        1.0f,
        60.0f,
        CVarOptions.None,
        "How long a search and destroy round the bomb ended is shown before the next round begins, in seconds, to watch the blast and the collapse; never shorter than mp_roundendtime. Read as each round begins.");

    /// <summary>The money each player starts a map with (mp_moneystart): $1,000 by default.</summary>
    public static readonly NumericCVar<int> MoneyStart = CVar.Int(
        "mp_moneystart",
        1000,
        0,
        100000,
        CVarOptions.None,
        "The money each player starts a map with on a server this game hosts, and starts again with at the half. Taken by players joining from then on, and at the next map.");

    /// <summary>The most money a player may hold (mp_moneycap): $15,000 by default.</summary>
    public static readonly NumericCVar<int> MoneyCap = CVar.Int(
        "mp_moneycap",
        15000,
        0,
        100000,
        CVarOptions.None,
        "The most money a player may hold on a server this game hosts; pay that would take it past this is cut to it. Takes hold at once.");

    /// <summary>What a kill pays (mp_moneykill): $800 by default.</summary>
    public static readonly NumericCVar<int> MoneyKill = CVar.Int(
        "mp_moneykill",
        800,
        0,
        20000,
        CVarOptions.None,
        "The money a player is paid for killing an enemy on a server this game hosts. Takes hold at once.");

    /// <summary>What a team kill is fined (mp_moneyteamkill), a positive amount off the killer's money: $4,000 by default.</summary>
    public static readonly NumericCVar<int> MoneyTeamKill = CVar.Int(
        "mp_moneyteamkill",
        4000,
        0,
        20000,
        CVarOptions.None,
        "The money taken from a player for killing a team mate on a server this game hosts; 0 for no fine. Takes hold at once.");

    /// <summary>What each player of the winning team is paid for a round's mission being completed (mp_moneywin): $1,250 by default.</summary>
    public static readonly NumericCVar<int> MoneyWin = CVar.Int(
        "mp_moneywin",
        1250,
        0,
        20000,
        CVarOptions.None,
        "The money each player of the team that wins a round is paid on a server this game hosts. Takes hold at once.");

    /// <summary>What each player of the losing team is paid for a round's mission being failed (mp_moneylose): $750 by default.</summary>
    public static readonly NumericCVar<int> MoneyLose = CVar.Int(
        "mp_moneylose",
        750,
        0,
        20000,
        CVarOptions.None,
        "The money each player of the team that loses a round (or of either team, in a draw) is paid on a server this game hosts. Takes hold at once.");

    /// <summary>What the planter of the bomb is paid, on top of the win or the loss (mp_moneyplant): $300 by default.</summary>
    public static readonly NumericCVar<int> MoneyPlant = CVar.Int(
        "mp_moneyplant",
        300,
        0,
        20000,
        CVarOptions.None,
        "The money the attacker who plants the bomb is paid on a server this game hosts. Takes hold at once.");

    /// <summary>
    ///     The rules with their money figures taken from these cvars: start, cap, kill,
    ///     team-kill fine, win, loss and plant. The rules themselves are returned when
    ///     they already match.
    /// </summary>
    /// <param name="rules">The rules to fill in.</param>
    /// <returns>The rules with these cvars' money; MoneyTeamKill negative, as the rules keep it.</returns>
    public static MultiplayerRules WithMoney(MultiplayerRules rules)
    {
        // A null rules object is rejected up front, before any cvar is read.
        ArgumentNullException.ThrowIfNull(rules);
        // The cvar holds the fine as a positive amount, while MultiplayerRules keeps it as a
        // negative payment. It is flipped once here so the comparison and the copy below both use
        // the rules' sign. The cvar's range of 0 to 20000 keeps the negation from overflowing, and
        // 0 stays 0, meaning no fine.
        int teamKill = -MoneyTeamKill.Value;
        // Only the seven money figures are compared and replaced. Every other rule, such as
        // limits, timers, flags and the objective-game pay that no cvar backs, is carried over
        // unchanged by the with expression. When all seven already match, the same instance is
        // returned rather than a copy, so callers may compare by reference to see whether anything
        // changed. Because the record has value equality, an equal copy would also compare equal.
        // Each cvar's Value is read twice, once in the test and once in the copy, so a change made
        // between those reads can make the copy differ from what was tested.
        // MoneyObjectivePlayerWin, MoneyObjectiveTeamWin and MoneyObjectiveTeamLost are never
        // touched here, so a hosted match's win and loss cvars feed only the mission figures.
        return rules.MoneyStart == MoneyStart.Value
            && rules.MoneyCap == MoneyCap.Value
            && rules.MoneyKill == MoneyKill.Value
            && rules.MoneyTeamKill == teamKill
            && rules.MoneyMissionWin == MoneyWin.Value
            && rules.MoneyMissionLost == MoneyLose.Value
            && rules.MoneyPlant == MoneyPlant.Value
                ? rules
                : rules with
                {
                    MoneyStart = MoneyStart.Value,
                    MoneyCap = MoneyCap.Value,
                    MoneyKill = MoneyKill.Value,
                    MoneyTeamKill = teamKill,
                    MoneyMissionWin = MoneyWin.Value,
                    MoneyMissionLost = MoneyLose.Value,
                    MoneyPlant = MoneyPlant.Value,
                };
    }

    /// <summary>The cvars a host's server settings are made of.</summary>
    public static IReadOnlyList<ICVar> ServerSettings { get; } = new ICVar[]
    {
        TimeLimit,
        BuyTime,
        RoundEndTime,
        BombEndTime,
        MoneyStart,
        MoneyCap,
        MoneyKill,
        MoneyTeamKill,
        MoneyWin,
        MoneyLose,
        MoneyPlant,
        ShotLog,
    };

    /// <summary>Whether a session joined or hosted is kept as a demo of its own (cl_autorecord): saved when it is left, in the demos folder; demo_save saves one at any time.</summary>
    public static readonly BoolCVar AutoRecord = CVar.Bool(
        "cl_autorecord",
        false,
        CVarOptions.None,
        "Saves every session joined or hosted as a demo when it is left, in the demos folder beside the settings. demo_save saves one at any time.");
}
