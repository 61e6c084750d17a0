namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>The game modes' ids and the helpers the modes share.</summary>
public static class GameModes
{
    /// <summary>Cooperative play.</summary>
    public const string Coop = "coop";

    /// <summary>Objective play.</summary>
    public const string Objective = "objective";

    /// <summary>Team deathmatch.</summary>
    public const string TeamDeathmatch = "tdm";

    /// <summary>Deathmatch, everyone for themselves.</summary>
    public const string FreeForAll = "ffa";

    /// <summary>Elimination rounds.</summary>
    public const string Elimination = "elim";

    /// <summary>Search and destroy rounds.</summary>
    public const string SearchAndDestroy = "sd";

    public static bool IsVersus(string id)
        => id is TeamDeathmatch or FreeForAll or Elimination or SearchAndDestroy;

    /// <summary>The name a mode is shown by; unknown ids as themselves upper-cased.</summary>
    public static string Title(string id) => id switch
    {
        Coop or "" or null => "CO-OP",
        TeamDeathmatch => "TEAM DEATHMATCH",
        FreeForAll => "FREE FOR ALL",
        Elimination => "ELIMINATION",
        SearchAndDestroy => "SEARCH & DESTROY",
        Objective => "OBJECTIVE",
        _ => id.ToUpperInvariant(),
    };

    /// <summary>Whether a mode deals its soldiers into teams (ffa does not).</summary>
    public static bool HasTeams(string id) => id != FreeForAll;

    /// <summary>The side that keeps the teams even for a soldier joining.</summary>
    /// <param name="host">The host (its match, for the sides).</param>
    /// <param name="slot">Who is joining.</param>
    /// <returns>0 or 1.</returns>
    public static int FairTeam(IModeHost host, int slot)
    {
        ArgumentNullException.ThrowIfNull(host);
        // The joining slot is left out of the roster, so a rejoining soldier's old side does not
        // count against the balance.
        var roster = new TeamRoster((uint)slot);
        foreach ((int soldier, MatchPlayer watching) in host.Match.Players)
        {
            if (soldier != slot && soldier >= 0)
            {
                roster.Assign(soldier, watching.Team);
            }
        }
        return roster.FairTeam();
    }

    /// <summary>The mode a match asks for by name. A versus mode the world cannot
    /// play falls back to co-op where the world holds the dead, else to
    /// deathmatch for the deathmatch ids.</summary>
    /// <param name="id">The mode's id (a value above).</param>
    /// <param name="world">The world the mode will play.</param>
    /// <param name="tickRate">Simulation steps per second.</param>
    /// <returns>The mode to play. Unknown ids fall back to the objective mode.</returns>
    public static IGameMode For(string id, IReplicatedWorld world, int tickRate)
    {
        return Made(id, world, tickRate);
    }

    private static DeathmatchSettings Deathmatch() => NetCVars.TimeLimit.Value > 0
        ? new DeathmatchSettings { TimeLimitMinutes = NetCVars.TimeLimit.Value }
        : new DeathmatchSettings();

    /// <summary>The round settings, with the round timings taken from the cvars.</summary>
    /// <param name="settings">The settings to start from, or null for the defaults.</param>
    private static RoundSettings Rounds(RoundSettings? settings) => (settings ?? new RoundSettings()) with
    {
        BuySeconds = NetCVars.BuyTime.Value,
        RoundOverSeconds = NetCVars.RoundEndTime.Value,
        DetonatedRoundOverSeconds = NetCVars.BombEndTime.Value,
    };

    private static IGameMode Made(string id, IReplicatedWorld world, int tickRate)
    {
        ArgumentNullException.ThrowIfNull(world);
        // A versus id only gets its versus mode when the world agrees to play it, and
        // TryPlayVersus is asked whether teams are needed.
        if (IsVersus(id) && world.TryPlayVersus(HasTeams(id)))
        {
            return id switch
            {
                Elimination => new EliminationMode(tickRate, Rounds(null))
                {
                    SettingsEachRound = Rounds,
                },
                SearchAndDestroy => new SearchAndDestroyMode(tickRate, Rounds(null), null)
                {
                    SettingsEachRound = Rounds,
                },
                _ => new DeathmatchMode(tickRate, id == TeamDeathmatch,
                    Deathmatch()),
            };
        }

        // A world that holds its dead plays co-op whatever id was asked for, objective included.
        if (world.HoldsTheDead)
        {
            return new CoopMode(tickRate);
        }

        // The deathmatch ids still get deathmatch when the world refused versus; every other id
        // becomes objective.
        return id switch
        {
            TeamDeathmatch => new DeathmatchMode(tickRate, true, Deathmatch()),
            FreeForAll => new DeathmatchMode(tickRate, false, Deathmatch()),
            _ => new ObjectiveMode(tickRate),
        };
    }

    /// <summary>Records this frame's deaths on the match and announces them.</summary>
    /// <param name="host">The host.</param>
    /// <param name="tick">The host's current tick.</param>
    /// <param name="deaths">This frame's deaths.</param>
    /// <returns>Each death as the victim's and the killer's slot.</returns>
    public static IReadOnlyList<(int Dead, int Killer)> CountDeaths(
        IModeHost host, long tick, IReadOnlyList<WorldDeath> deaths)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(deaths);
        if (deaths.Count == 0)
        {
            return [];
        }

        double now = tick / (double)host.TickRate;
        var counted = new List<(int Dead, int Killer)>(deaths.Count);
        foreach (WorldDeath death in deaths)
        {
            int lost = host.SlotOf(death.Victim);
            // A negative killer stays -1 without being looked up as an entity.
            int killer = death.Killer < 0 ? -1 : host.SlotOf(death.Killer);
            host.Match.Kill(lost, killer, now);
            host.Announce(lost, killer);
            counted.Add((lost, killer));
        }

        return counted;
    }

    /// <summary>Every mode id, in rotation-table order.</summary>
    public static IReadOnlyList<string> All { get; } =
        [Coop, Objective, TeamDeathmatch, FreeForAll, Elimination, SearchAndDestroy];
}
