namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// Objective play: the players on one team, and the <em>objectives</em> doing the
/// winning.
/// <para>
/// Each round runs through the level's objectives; when a round is restarted,
/// every client is brought back.
/// </para>
/// </summary>
public sealed class ObjectiveMode(int tickRate, double respawnDelay = 3.0) : IGameMode
{
    private readonly int _tickRate = tickRate;

    /// <inheritdoc/>
    public string Id => "objective";

    /// <inheritdoc/>
    public bool IsTeamMode => true;

    /// <inheritdoc/>
    public MatchFlow Flow { get; } = new(tickRate);

    /// <summary>
    /// The round that is on, or <c>null</c> while the level has no objectives to
    /// play a round of.
    /// </summary>
    public ObjectiveRound? Round { get; private set; }

    /// <summary>
    /// Seconds after death until the player appears again.
    /// </summary>
    public double RespawnDelay { get; set; } = respawnDelay;

    /// <inheritdoc/>
    public void Start(IModeHost host, long tick)
        // No intermission: the first round runs at once.
        => Flow.Enter(MatchPhase.Live, tick, 0);

    /// <inheritdoc/>
    public void Tick(IModeHost host, long tick, IReadOnlyList<WorldDeath> deaths)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(deaths);

        // The round runs before deaths are counted and respawns are checked, so a restart this
        // tick has already brought clients back.
        RunRound(host, tick);
        GameModes.CountDeaths(host, tick, deaths);

        // This is the time in seconds, to match DiedAt and RespawnDelay; at 60 ticks a second,
        // tick 300 is 5.0 s.
        var now = tick / (double)_tickRate;

        foreach (var slot in host.PlayerSlots)
        {
            if (!host.Match.Players.TryGetValue(slot, out var player) || player.DiedAt is not { } diedAt)
            {
                continue;
            }

            // TrySpawn is checked first, so the world respawns only a player the match has agreed
            // to bring back.
            if (now - diedAt >= RespawnDelay && host.Match.TrySpawn(slot, now))
            {
                host.World.Respawn(slot);
            }
        }
    }

    private void RunRound(IModeHost host, long tick)
    {
        if (Round == null)
        {
            // A level that carries no objectives at all has nothing to be one round
            // of: the match stands until one turns up.
            if (host.World.RoundObjectives.Count == 0)
            {
                return;
            }

            Round = new ObjectiveRound(host.World.RoundObjectives, host.Match, _tickRate);
            Round.Start(tick);
            // The current objective is pushed to the world as soon as the round starts and on
            // every tick after, so the world never shows a stale one.
            host.World.CurrentObjective = Round.Current;

            return;
        }

        var ended = Round.Tick(tick);

        host.World.CurrentObjective = Round.Current;

        if (ended == RoundEvent.Restart)
        {
            // A restart brings every client back.
            foreach (var slot in host.ClientSlots)
            {
                host.Respawn(slot);
            }
        }
    }
}
