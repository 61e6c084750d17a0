namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>Cooperative play: everyone shares the level and there is no score
/// to win.</summary>
/// <param name="tickRate">Simulation steps per second.</param>
public sealed class CoopMode(int tickRate) : IGameMode
{
    /// <inheritdoc/>
    public string Id => GameModes.Coop;

    /// <inheritdoc/>
    public bool IsTeamMode => false;

    /// <inheritdoc/>
    public MatchFlow Flow { get; } = new(tickRate);

    /// <summary>Marks the level live at once.</summary>
    public void Start(IModeHost host, long tick) => Flow.Enter(MatchPhase.Live, tick, 0, -1);

    /// <summary>Counts kills, so the table has numbers even with nothing to win.</summary>
    public void Tick(IModeHost host, long tick, IReadOnlyList<WorldDeath> deaths)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(deaths);
        // Deaths are counted before revivals are read, so a soldier revived in the same frame as
        // dying ends up alive.
        GameModes.CountDeaths(host, tick, deaths);

        // Soldiers the world has revived are alive again.
        foreach (int lost in host.World.TakeRevivals())
        {
            // Revived slots with no match player are skipped.
            if (host.Match.Players.TryGetValue(lost, out MatchPlayer? soldier))
            {
                soldier.IsAlive = true;
                soldier.DiedAt = null;
            }
        }
    }
}
