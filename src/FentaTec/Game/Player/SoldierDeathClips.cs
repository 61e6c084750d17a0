namespace FentaTec.Game.Player;

/// <summary>
/// The script-bound clips a soldier's death can be played with, one per cause.
/// </summary>
/// <param name="ThrownBackwards">
/// Flung backwards by a shotgun at the chest or abdomen. The motion moves the
/// root, so the soldier has to be facing the shot: see <see cref="SoldierDeath.TurnsToTheShot"/>.
/// </param>
/// <param name="ThrownForwards">
/// The same, from behind. The soldier already faces the gunman, and the clip
/// carries him away from where the shot came from.
/// </param>
/// <param name="CrumpleFirst">
/// A crumple fall, either handedness. Where the hit landed says which clip of
/// the pair plays.
/// </param>
/// <param name="CrumpleSecond">The other crumple clip.</param>
public sealed record SoldierDeathClips(
    int ThrownBackwards,
    int ThrownForwards,
    int CrumpleFirst,
    int CrumpleSecond)
{
    /// <summary>
    /// The regular soldier (<c>Death_Soldier_Set</c>): the clips
    /// <see cref="SoldierDeath.CrumpleAnimations"/> name.
    /// </summary>
    public static SoldierDeathClips Soldier { get; } = new(
        ThrownBackwards: SoldierDeath.ThrownBackwardsAnimation,
        ThrownForwards: SoldierDeath.ThrownForwardsAnimation,
        CrumpleFirst: SoldierDeath.CrumpleFirstAnimation,
        CrumpleSecond: SoldierDeath.CrumpleSecondAnimation);

    /// <summary>
    /// The rocket trooper (<c>RSOLDIER15</c>/<c>RSOLDIER16</c>).
    /// </summary>
    public static SoldierDeathClips RpgSoldier { get; } = new(
        ThrownBackwards: 15,
        ThrownForwards: 16,
        CrumpleFirst: 14,
        CrumpleSecond: 12);

    /// <summary>
    /// The rank-and-file sidearm trooper (<c>PSOLDIER27</c>/<c>PSOLDIER28</c>,
    /// <c>Death_P_Soldier_Set</c>).
    /// </summary>
    public static SoldierDeathClips PistolSoldier { get; } = new(
        ThrownBackwards: 27,
        ThrownForwards: 28,
        CrumpleFirst: 26,
        CrumpleSecond: 24);
}
