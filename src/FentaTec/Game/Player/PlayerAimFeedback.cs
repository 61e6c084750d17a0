namespace FentaTec.Game.Player;

/// <summary>
/// What the HUD shows about the player's aim: the crosshair shape, the
/// current spread, whether the crosshair is on an enemy, and the shot, hit
/// and kill tallies with whether the last hit and last kill were head shots.
/// </summary>
public readonly record struct PlayerAimFeedback(
    CrosshairShape Shape,
    float SpreadRadians,
    bool OnEnemy,
    long Shots,
    int Hits,
    int Kills,
    bool LastHitHead,
    bool LastKillHead)
{
    /// <summary>
    /// Every count is zero and every flag false, and Shape is CrosshairShape's default value.
    /// </summary>
    public static PlayerAimFeedback None => new();

    /// <summary>
    /// Shots is passed separately from the tally, so it can differ from anything the tally counts.
    /// </summary>
    public static PlayerAimFeedback Of(CrosshairShape shape,
        float spreadRadians, bool onEnemy, long shots, ShotTally tally)
    {
        // A null tally throws here, before any of its fields are read.
        ArgumentNullException.ThrowIfNull(tally);
        return new PlayerAimFeedback(shape, spreadRadians, onEnemy, shots,
            tally.Hits, tally.Kills, tally.LastHitHead, tally.LastKillHead);
    }
}
