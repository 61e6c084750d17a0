using System.Runtime.CompilerServices;

namespace FentaTec.Game.Multiplayer;

/// <summary>The numbers a multiplayer match runs on.</summary>
public sealed record MultiplayerRules
{
    /// <summary>How many players may be in a game at once.</summary>
    public int MaxPlayers { get; init; } = 16;

    /// <summary>The money a player starts a map with.</summary>
    public int MoneyStart { get; init; } = 1000;

    /// <summary>The most money a player may hold.</summary>
    public int MoneyCap { get; init; } = 15000;

    /// <summary>What a player is paid for a kill.</summary>
    public int MoneyKill { get; init; } = 800;

    /// <summary>What a player is paid for killing a team mate. A fine: negative.</summary>
    public int MoneyTeamKill { get; init; } = -4000;

    /// <summary>What a player is paid when their game ends in a player's win.</summary>
    public int MoneyObjectivePlayerWin { get; init; } = 1000;

    /// <summary>What a player is paid when their team wins an objective game.</summary>
    public int MoneyObjectiveTeamWin { get; init; } = 2250;

    /// <summary>What a player is paid for their team losing.</summary>
    public int MoneyObjectiveTeamLost { get; init; } = 1250;

    /// <summary>What a player is paid for their round's mission being completed.</summary>
    public int MoneyMissionWin { get; init; } = 1250;

    /// <summary>What a player is paid for their round's mission being failed.</summary>
    public int MoneyMissionLost { get; init; } = 750;

    /// <summary>What the attacker who plants the bomb is paid, on top of what their team's win pays.</summary>
    public int MoneyPlant { get; init; } = 300;

    /// <summary>The rounds a map's half runs, if its rules omit them; 3.</summary>
    public int MapMaxRounds { get; init; } = 3;

    /// <summary>The minutes a round of a map's game may run; 15.</summary>
    public int MapMaxMinutes { get; init; } = 15;

    /// <summary>The score at which a map's half ends, if no other thing happens; 3.</summary>
    public int MapMaxTeamScore { get; init; } = 3;

    /// <summary>The minutes a time limit of an objective-based game, or of a search and destroy round, runs for, if its rules omit it; 15.</summary>
    public int ObjectiveMaxMinutes { get; init; } = 15;

    /// <summary>How long the bomb takes to blow once planted, in seconds; 90.</summary>
    public int BombSeconds { get; init; } = 90;

    /// <summary>How long the bomb must be put down away from where it was last found, in seconds, before it may be planted again; 20.</summary>
    public int BombRepositionSeconds { get; init; } = 20;

    /// <summary>What respawning costs in money at the most; 1000.</summary>
    public int SpawnMaxCost { get; init; } = 1000;

    /// <summary>How long after dying respawning costs nothing; 20 seconds.</summary>
    public int SpawnSecondsToFree { get; init; } = 20;

    /// <summary>How long a player is kept safe after spawning; 10 seconds.</summary>
    public int SpawnSafeSeconds { get; init; } = 10;

    /// <summary>How long a player's connection may be silent before it is let go; 90 seconds.</summary>
    public int TimeoutSeconds { get; init; } = 90;

    /// <summary>How long a dropped player's place is kept for them to come back; 180 seconds.</summary>
    public int RejoinSeconds { get; init; } = 180;

    /// <summary>How long a player may stand spectating without joining a team before they are removed; 300 seconds (5 minutes).</summary>
    public int AutoKickSeconds { get; init; } = 300;

    /// <summary>Whether team mates can damage each other.</summary>
    public bool TeamDamage { get; init; } = true;

    /// <summary>Whether a match keeps its teams level as players come and go between rounds. True by default.</summary>
    public bool AutoBalance { get; init; } = true;

    /// <summary>Whether a match begins with a warmup before the game gets under way. True by default.</summary>
    public bool Warmup { get; init; } = true;

    /// <summary>Whether sniper rifles are issued. True by default.</summary>
    public bool AllowSniperRifles { get; init; } = true;

    /// <summary>The most round-trip time, in milliseconds, a client may ask for; 400.</summary>
    public int PingMax { get; init; } = 400;

    /// <summary>
    ///     What it costs to respawn after lying dead for some time, in whole dollars: at the death it
    ///     is <see cref="SpawnMaxCost"/>, it steps down the longer a player lies dead, and from
    ///     <see cref="SpawnSecondsToFree"/> seconds on it is free.
    /// </summary>
    /// <remarks>
    ///     The cost is (1 - the seconds dead ÷ the seconds to free)×(the most). A defender pays
    ///     70% of that.
    /// </remarks>
    /// <param name="secondsDead">How long the player has lain dead.</param>
    /// <param name="defending">Whether the player is defending.</param>
    /// <returns>The cost, truncated to whole dollars; 0 once respawning is free.</returns>
    public int SpawnCost(double secondsDead, bool defending)
    {
        // A zero or negative time-to-free would make the division below meaningless or negative,
        // so such rules treat respawning as always free. Anyone dead for the full time or longer
        // also pays nothing, so the cost never goes below zero.
        if (SpawnSecondsToFree <= 0 || secondsDead >= SpawnSecondsToFree)
        {
            // Zero here also stands for a free respawn to callers, so a caller cannot tell this
            // branch from a cost that truncated to zero.
            return 0;
        }

        // A negative secondsDead is clamped to zero, so the cost never exceeds SpawnMaxCost. For
        // example, with the defaults, 5 seconds dead gives 1000 × (1 - 5/20) = 750, and 15 seconds
        // gives 250. The division is in double because secondsDead is a double, so the fraction is
        // not cut to a whole number before scaling.
        double cost = SpawnMaxCost * (1 - Math.Max(0, secondsDead) / SpawnSecondsToFree);
        // The defender's 70% is applied before the cast, so 750 becomes 525. The cast truncates
        // toward zero, not to nearest: 13 seconds dead gives 350 for an attacker and 245 for a
        // defender, with any fraction dropped. A negative SpawnMaxCost would pass through as a
        // negative cost, since only the time is checked.
        return (int)(defending ? cost * 0.7 : cost);
    }
}
