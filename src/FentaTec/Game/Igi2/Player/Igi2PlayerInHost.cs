using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The player's own body view for the shared weapon rules — where his feet and eyes
/// are, whether he keeps low, and his hit responses, passed on to the player's human.
/// </summary>
public sealed class Igi2PlayerInHost(Igi2HumanPlayer human) : IHumanBodyState, IHumanEvents
{
    /// <summary>The human the host reads and drives.</summary>
    public Igi2HumanPlayer Human { get; } = human ?? throw new ArgumentNullException(nameof(human));

    /// <summary>
    /// Where his feet are.
    /// </summary>
    public Vector3d Feet => Human.Position;

    /// <summary>
    /// Where his eyes look from.
    /// </summary>
    public Vector3d Eyes => Human.OriginalViewPosition;

    /// <summary>
    /// Whether he stands keeping low, behind cover.
    /// </summary>
    public bool IsKeepingLow => Human.IsKeepingLow;

    /// <summary>
    /// Whether he stands alive and able.
    /// </summary>
    public bool IsActive => !Human.IsDead;

    /// <summary>
    /// Every weapon collision against the player counts.
    /// </summary>
    public bool EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query) => true;

    /// <summary>
    /// Passes a shot through the player's body on to his human.
    /// </summary>
    public void WeaponHit(HumanTask human, in WeaponHit hit) => ((IWeaponHitTarget)Human).WeaponHit(in hit);

    /// <summary>
    /// Passes an explosion wound on the player on to his human.
    /// </summary>
    public void ExplosionHit(HumanTask human, in ExplosionHit hit) => ((IExplosionHitTarget)Human).ExplosionHit(in hit);
}
