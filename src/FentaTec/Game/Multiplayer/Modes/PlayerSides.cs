namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// Which rules hold for one player, for everyone.
/// <para>
/// The rule lives here so that server and client can never draw it differently.
/// </para>
/// </summary>
public static class PlayerSides
{
    /// <summary>
    /// Whether one player's name is shown to the watcher that is asking.
    /// <para>
    /// Anywhere but versus it is always. In versus a player is named only to
    /// a watcher on their own team.
    /// </para>
    /// </summary>
    /// <param name="mode">
    /// <para>
    /// The rules that are on, by <see cref="IGameMode.Id"/>.
    /// </para>
    /// </param>
    /// <param name="ownTeam">
    /// <para>
    /// The watcher's own team.
    /// </para>
    /// </param>
    /// <param name="theirTeam">
    /// <para>
    /// The player's team.
    /// </para>
    /// </param>
    public static bool ShowsName(string mode, int? ownTeam, int? theirTeam)
        => !ArenaLevel.IsVersus(mode) || (GameModes.HasTeams(mode) && ownTeam.HasValue && theirTeam == ownTeam);

    /// <summary>
    /// Whether a dead player is brought back: every mode but versus.
    /// </summary>
    /// <param name="mode">
    /// <para>
    /// The rules that are on, by <see cref="IGameMode.Id"/>.
    /// </para>
    /// </param>
    public static bool Revivable(string mode) => !ArenaLevel.IsVersus(mode);
}
