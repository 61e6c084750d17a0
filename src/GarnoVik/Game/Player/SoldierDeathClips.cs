namespace GarnoVik.Game.Player;

/// <summary>
/// The four headshot fall clips, one bank per archetype.
/// </summary>
/// <remarks>
/// Resolved by <c>WeaponRenderer.DeathClipFor</c>. A spetznaz repeats the regular's clips:
/// the archetypes split by fall, the visor decides which face goes with it.
/// </remarks>
/// <param name="ThrownBackwards">Crouching, knocked backwards — the variant-0 headshot.</param>
/// <param name="ThrownForwards">Crouching, pitched forwards — variant 1, hit from behind.</param>
/// <param name="CrumpleFirst">Standing, folded to the knees — variant 2.</param>
/// <param name="CrumpleSecond">The other standing crumple — variant 3.</param>
public sealed record SoldierDeathClips(int ThrownBackwards, int ThrownForwards, int CrumpleFirst, int CrumpleSecond)
{
    /// <summary><see cref="Soldier"/>: clips 28/71/23/22.</summary>
    public static SoldierDeathClips Soldier { get; } = new(28, 71, 23, 22);

    /// <summary><see cref="RpgSoldier"/>: clips 15/16/14/12.</summary>
    public static SoldierDeathClips RpgSoldier { get; } = new(15, 16, 14, 12);

    /// <summary>
    /// <see cref="PistolSoldier"/>: clips 27/28/26/24. IGIA hardcodes the third pick to the base
    /// clip 26 out of its range rule, so the crumples here are 26 and the clip-24 fold.
    /// </summary>
    public static SoldierDeathClips PistolSoldier { get; } = new(27, 28, 26, 24);
}
