using System.Globalization;
using FentaTec.Core.Configuration;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>Knobs of the deathmatch modes.</summary>
public sealed record DeathmatchSettings
{
    /// <summary>Leading score that ends the match early (0 for time only).</summary>
    public int ScoreLimit { get; init; } = 30;

    /// <summary>Minutes a match may last.</summary>
    public double TimeLimitMinutes { get; init; } = 10;

    /// <summary>Delay before an eliminated player is back standing.</summary>
    public double RespawnSeconds { get; init; } = 3;

    /// <summary>Run-around time before the first match.</summary>
    public double WarmupSeconds { get; init; } = 10;

    /// <summary>Time the final table sits on screen before the next match or the end of the map.</summary>
    public double IntermissionSeconds { get; init; } = 15;

    /// <summary>Window after a spawn in which a picked loadout is handed out at once;
    /// later picks wait for the next spawn.</summary>
    public double LoadoutSeconds { get; init; } = 10;
}

/// <summary>Deathmatch, free-for-all or by teams: kills score, the dead respawn,
/// and matches restart until the map is over.</summary>
public sealed partial class DeathmatchMode : IGameMode
{
    /// <summary>Simulation steps per second.</summary>
    private int _tickRate;

    /// <summary>Whether the players are dealt into two sides.</summary>
    private bool _teams;
    /// <summary>
    /// Chosen loadouts by slot, kept across spawns and matches until a new pick replaces them.
    /// </summary>
    private readonly Dictionary<int, ArmouryItem> _loadouts;
    /// <summary>
    /// The tick of each slot's last spawn; a slot with no entry counts as inside the loadout
    /// window.
    /// </summary>
    private readonly Dictionary<int, long> _spawnedAt;

    /// <summary>
    /// Deathmatch at <paramref name="tickRate"/> ticks a second, by teams or free-for-all, under
    /// the given knobs (the defaults where null).
    /// </summary>
    public DeathmatchMode(int tickRate, bool teams, DeathmatchSettings? settings = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(tickRate, 1);
        _tickRate = tickRate;
        _teams = teams;
        Settings = settings ?? new DeathmatchSettings();
        Flow = new MatchFlow(tickRate);
        Bounds = new OutOfBounds();
        _loadouts = [];
        _spawnedAt = [];
    }

    /// <inheritdoc/>
    public string Id => _teams ? GameModes.TeamDeathmatch : GameModes.FreeForAll;

    /// <inheritdoc/>
    public ModeReport Report(long tick) => new() { Target = Settings.ScoreLimit };

    /// <inheritdoc/>
    public bool IsTeamMode => _teams;

    /// <inheritdoc/>
    public MatchFlow Flow { get; }

    /// <summary>The match's knobs.</summary>
    public DeathmatchSettings Settings { get; }

    /// <inheritdoc/>
    public bool IsMapOver { get; private set; }

    /// <summary>How many matches have been played on this map.</summary>
    public int MatchesPlayed { get; private set; }

    /// <summary>Keeps soldiers within the playable area.</summary>
    public OutOfBounds Bounds { get; }

    /// <inheritdoc/>
    public bool PlaysAgain { get; set; }

    /// <summary>Picks a loadout from this map's armoury; it is handed out on every spawn.</summary>
    /// <param name="host">The host.</param>
    /// <param name="slot">Who bought.</param>
    /// <param name="asked">What they asked for, as typed.</param>
    /// <param name="tick">The host's current tick.</param>
    /// <returns>The line to print back.</returns>
    public string Buy(IModeHost host, int slot, string asked, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(asked);
        IReadOnlyList<ArmouryItem> sells = Armoury.For(host.Title);
        if (sells.Count == 0)
        {
            return "There are no loadouts on this map.";
        }

        ArmouryItem? item = Armoury.Find(sells, asked);
        if (item is null)
        {
            return "Loadouts: "
                + string.Join(", ", sells.Select((i, n) => string.Create(CultureInfo.InvariantCulture, $"{n + 1} {i.Id}"))) + ".";
        }

        // The armoury list is printed before this check, so an unknown item gets the list even
        // outside play.
        if (!host.Match.Players.TryGetValue(slot, out MatchPlayer? soldier)
            || this.Flow.Phase is not (MatchPhase.Warmup or MatchPhase.Live))
        {
            return "Loadouts are picked while the match is played.";
        }

        // A new pick replaces the loadout; it is kept for every later spawn.
        _loadouts[slot] = item;
        // Example at 30 ticks per second: 300 ticks after a spawn is 10 s, still within the
        // default window; 301 ticks is not. Give is tried last, so a refused hand-out keeps the
        // pick for the next spawn.
        if (soldier.IsAlive
            && (!_spawnedAt.TryGetValue(slot, out long began)
                || (tick - began) / (double)this._tickRate <= Settings.LoadoutSeconds)
            && host.Give(slot, item.Weapon, item.Rounds))
        {
            return $"Equipped {item.Name}.";
        }

        return item.Name + " is yours from your next spawn.";
    }

    /// <inheritdoc/>
    public int TeamFor(IModeHost host, int slot) => _teams ? GameModes.FairTeam(host, slot) : 0;

    /// <summary>Starts with the warmup, or the first match straight away when there is none.</summary>
    /// <param name="host">The host.</param>
    /// <param name="tick">The host's current tick.</param>
    public void Start(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Set before any spawn so the match knows from the first kill whether scoring is per
        // player.
        host.Match.IsFreeForAll = !_teams;
        if (Settings.WarmupSeconds > 0)
        {
            Flow.Enter(MatchPhase.Warmup, tick, Settings.WarmupSeconds);
        }
        else
        {
            BeginLive(host, tick);
        }
    }

    /// <summary>Counts kills, respawns the dead, and moves the match through
    /// warmup, play and intermission; after an intermission the level is
    /// restarted for the next match, or the map is over.</summary>
    /// <param name="host">The host.</param>
    /// <param name="tick">The host's current tick.</param>
    /// <param name="deaths">This frame's deaths.</param>
    public void Tick(IModeHost host, long tick, IReadOnlyList<WorldDeath> deaths)
    {
        ArgumentNullException.ThrowIfNull(host);
        IReadOnlyList<(int Dead, int Killer)> counted = GameModes.CountDeaths(host, tick, deaths);

        switch (this.Flow.Phase)
        {
            case MatchPhase.Warmup:
                // Warmup has no time limit or score, so only its own timer ends it; deaths are
                // counted but no team score is kept.
                if (this.Flow.IsDue(tick))
                {
                    BeginLive(host, tick);
                }
                else
                {
                    RespawnTheDead(host, tick);
                }
                break;

            case MatchPhase.Live:
                // Bounds runs before scoring so deaths it causes this frame can be counted on the
                // next tick's list.
                Bounds.Tick(host, tick);
                ScoreTeams(host, counted);
                RespawnTheDead(host, tick);
                // Checked after scoring so a kill that reaches the limit ends the match on the
                // same tick.
                if (Decided(host, tick) is { } foe)
                {
                    this.Flow.Enter(MatchPhase.Intermission, tick, Settings.IntermissionSeconds, foe);
                }
                break;

            // Other phases, and an intermission not yet due, fall through and do nothing.
            case MatchPhase.Intermission when this.Flow.IsDue(tick):
                // Counted whether or not another match follows.
                MatchesPlayed++;
                if (PlaysAgain)
                {
                    BeginLive(host, tick);
                }
                else
                {
                    IsMapOver = true;
                }
                break;
        }
    }

    /// <summary>Ends the match at once on the current scores; a tie names no winner.</summary>
    /// <param name="host">The host.</param>
    /// <param name="tick">The host's current tick.</param>
    public void EndNow(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        MatchPhase phase = this.Flow.Phase;
        if (phase is not (MatchPhase.Warmup or MatchPhase.Live))
        {
            return;
        }

        // Ending during warmup uses warmup scores, which team play never raises, so a team game
        // ends there as a tie.
        var (to, _, tied) = !_teams ? LeadingPlayer(host.Match) : LeadingTeam(host.Match);
        this.Flow.Enter(MatchPhase.Intermission, tick, Settings.IntermissionSeconds,
            tied ? -1 : to);
    }

    private void BeginLive(IModeHost host, long tick)
    {
        // Order matters: the level is reset and the match cleared before anyone respawns, so new
        // soldiers start on a fresh level with zero scores.
        host.ResetLevel();
        host.Match.NewMap();
        host.World.BeginMatch();
        foreach (int slot in host.PlayerSlots)
        {
            if (host.Match.Players.ContainsKey(slot))
            {
                Spawn(host, slot, tick);
            }
        }

        // The live phase times out after the time limit; a time limit of zero is due at once, so
        // the match ends on the next decided check.
        this.Flow.Enter(MatchPhase.Live, tick, Settings.TimeLimitMinutes * 60);
    }

    private void ScoreTeams(IModeHost host, IReadOnlyList<(int Dead, int Killer)> kills)
    {
        if (!_teams)
        {
            return;
        }

        // In a team game each kill scores the killer's side a point; killing a
        // teammate costs one. Deaths by one's own hand do not count.
        foreach ((int lost, int accused) in kills)
        {
            // Kills whose killer or victim is not a match player, including world kills at -1,
            // score nothing.
            if (accused != lost
                && host.Match.Players.TryGetValue(accused, out MatchPlayer? killer)
                && host.Match.Players.TryGetValue(lost, out MatchPlayer? lostSoldier))
            {
                host.Match.AddTeamScore(killer.Team, killer.Team == lostSoldier.Team ? -1 : 1);
            }
        }
    }

    private void RespawnTheDead(IModeHost host, long tick)
    {
        // Times are compared in seconds, as DiedAt is stored in seconds by CountDeaths.
        double now = tick / (double)this._tickRate;
        foreach (int slot in host.PlayerSlots)
        {
            if (host.Match.Players.TryGetValue(slot, out MatchPlayer? soldier)
                && soldier.DiedAt is { } died
                && now - died >= Settings.RespawnSeconds)
            {
                Spawn(host, slot, tick);
            }
        }
    }

    private void Spawn(IModeHost host, int slot, long tick)
    {
        host.Respawn(slot);
        // Recorded even when no loadout is picked, so a later Buy measures its window from this
        // spawn.
        _spawnedAt[slot] = tick;
        if (_loadouts.TryGetValue(slot, out ArmouryItem? chosen))
        {
            host.Give(slot, chosen.Weapon, chosen.Rounds);
        }
    }

    // The winner once a clear leader reaches the score limit, or once time is
    // up (-1 on a tie); null while the match plays on.
    private int? Decided(IModeHost host, long tick)
    {
        var (foe, over, tied) = !_teams ? LeadingPlayer(host.Match) : LeadingTeam(host.Match);
        // A tied leader at the limit plays on; with ScoreLimit 0 only time ends the match.
        if (Settings.ScoreLimit > 0 && over >= Settings.ScoreLimit && !tied)
        {
            return foe;
        }

        return !this.Flow.IsDue(tick) ? null : tied ? -1 : foe;
    }

    // The side (0 or 1) ahead on team score, with its score; -1 on a tie.
    private static (int Side, int Over, bool Tied) LeadingTeam(Match match)
    {
        int red = match.ScoreOf(0);
        int blue = match.ScoreOf(1);
        // Example: red 5, blue 5 gives (-1, 5, tied).
        return red == blue ? (-1, red, Tied: true) : red > blue ? (0, red, Tied: false) : (1, blue, Tied: false);
    }

    // The soldier (slot) with the most kills, and whether another shares that count.
    private static (int Slot, int Over, bool Tied) LeadingPlayer(Match match)
    {
        int to = -1;
        int over = int.MinValue;
        // Starts tied so an empty table, or one of only negative slots, reads as a tie with slot
        // -1.
        bool tied = true;
        foreach ((int slot, MatchPlayer soldier) in match.Players)
        {
            if (slot >= 0 && soldier.Kills > over)
            {
                tied = false;
                over = soldier.Kills;
                to = slot;
            }
            else if (slot >= 0 && soldier.Kills == over)
            {
                tied = true;
            }
        }

        // Kills can be negative, so the reported score is floored at 0 for the limit check.
        return (to, Math.Max(over, 0), tied);
    }
}
