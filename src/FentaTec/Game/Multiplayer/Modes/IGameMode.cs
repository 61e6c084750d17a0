namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>A game mode's rules: how a match starts, scores and ends. A mode
/// is an object the host drives every frame.</summary>
public interface IGameMode
{
    /// <summary>The mode's id, as the rotation and the command line name it (<see cref="GameModes"/>).</summary>
    string Id { get; }

    /// <summary>Whether players are dealt into teams.</summary>
    bool IsTeamMode { get; }

    /// <summary>The mode's phase timer.</summary>
    MatchFlow Flow { get; }

    /// <summary>The side a joining soldier is dealt to; by default the world's own.</summary>
    /// <param name="host">The host.</param>
    /// <param name="slot">Who is joining.</param>
    /// <returns>The soldier's team.</returns>
    int TeamFor(IModeHost host, int slot) => host.World.TeamOf(slot);

    /// <summary>A line for the server's table, empty when there is nothing
    /// worth showing.</summary>
    /// <param name="tick">The host's current tick.</param>
    string Status(long tick) => string.Empty;

    /// <summary>Sells an armoury loadout (modes without one sell nothing).</summary>
    /// <param name="host">The host.</param>
    /// <param name="slot">Who bought.</param>
    /// <param name="asked">What was asked for.</param>
    /// <param name="tick">The host's current tick.</param>
    /// <returns>The line to print back.</returns>
    string Buy(IModeHost host, int slot, string asked, long tick)
        => "There is nothing to buy in this mode.";

    /// <summary>The mode's running score; <see cref="ModeReport.None"/> where
    /// it keeps none.</summary>
    /// <param name="tick">The host's current tick.</param>
    ModeReport Report(long tick) => ModeReport.None;

    /// <summary>Starts the mode on the current level.</summary>
    void Start(IModeHost host, long tick);

    /// <summary>Moves the mode on by one frame.</summary>
    void Tick(IModeHost host, long tick, IReadOnlyList<WorldDeath> deaths);

    /// <summary>Ends the current match at once on the scores it holds; modes
    /// without a match to end do nothing.</summary>
    /// <param name="host">The host.</param>
    /// <param name="tick">The host's current tick.</param>
    void EndNow(IModeHost host, long tick) {}

    /// <summary>Whether the mode is done with the map and the rotation has to
    /// move on.</summary>
    bool IsMapOver => false;

    /// <summary>Whether another match begins once this one ends, rather than
    /// the map being over. The host sets it.</summary>
    bool PlaysAgain { get => true; set {} }
}
