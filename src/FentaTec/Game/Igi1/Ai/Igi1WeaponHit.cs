using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// igi1's weapon hit: a <see cref="HumanHit"/> with the shot's origin and end, damage factor,
/// category, shooter and credit, convertible to and from the engine's shared
/// <see cref="WeaponHit"/>.
/// </summary>
public sealed record Igi1WeaponHit(
    HumanHit Hit,
    Vector3d Origin,
    Vector3d End,
    float DamageFactor,
    WeaponCategory Category,
    SoldierView? Shooter,
    bool FromPlayer,
    ShotTally? Credit = null,
    string? Weapon = null)
{
    /// <summary>
    /// Cast this hit onto the shared surface: the hit position, the damage factor, the shot
    /// vector from <see cref="Origin"/> to <see cref="End"/>, the shooter's soldier, this
    /// record as the source, the category, the struck bone and the credit.
    /// </summary>
    public WeaponHit ToShared()
    {
        // The double-precision shot vector is narrowed to single precision for the shared hit.
        Vector3d shot = End - Origin;
        return new(
            Hit.Position,
            default,
            DamageFactor,
            new Vector3f((float)shot.X, (float)shot.Y, (float)shot.Z),
            Shooter?.Soldier,
            this,
            Category,
            Hit.Bone,
            Credit);
    }

    /// <summary>
    /// Lift a shared hit back into this record: the origin is reconstructed from the hit
    /// position and the shot vector; there is no shooter and the hit is not from the player.
    /// </summary>
    public static Igi1WeaponHit FromShared(in WeaponHit hit, HumanHit struck)
    {
        // The origin is rebuilt as position minus shot. ToShared built the shot as End minus
        // Origin, so Origin only comes back when End equaled Hit.Position. Shooter and Weapon are
        // always dropped.
        Vector3d shot = new(hit.ShotVector.X, hit.ShotVector.Y, hit.ShotVector.Z);
        return new(
            struck,
            hit.Position - shot,
            hit.Position,
            hit.Damage,
            hit.Category,
            null,
            false,
            hit.Credit);
    }

    /// <summary>
    /// Rebuild the human hit for a shared hit against a target at <c>feet</c> facing
    /// <c>facing</c>: retrace the shot through the target, falling back to a plain hit at the
    /// shared position when the shot vector is degenerate or the cast misses.
    /// </summary>
    public static HumanHit Meet(in WeaponHit hit, Vector3d feet, Vector3f facing)
    {
        Vector3d shot = new(hit.ShotVector.X, hit.ShotVector.Y, hit.ShotVector.Z);
        double n = shot.Length;
        HumanHit retrace = default;
        // The length guard keeps the division below from running on a zero or near-zero vector.
        if (n > 1e-6)
        {
            // The cast runs along the unit shot direction from one shot-length behind the position
            // to 7372.8 beyond it. For a shot of (0,0,2), n is 2 and end is position plus
            // (0,0,7372.8).
            Vector3d end = hit.Position + shot / n * 7372.8;
            if (HumanHitTest.TryCast(hit.Position - shot, end,
                    feet, facing, null, out retrace, 0d))
                return retrace;
        }

        // This is the fallback when the vector is degenerate or the cast misses. It keeps the
        // shared position and passes the shot length n, which is at most 1e-6 when the cast was
        // skipped.
        return new HumanHit(hit.Position, n, 12,
            0f, 0f,
            -1, -1, false, default);
    }
}

/// <summary>
/// igi1's explosion hit: a position, full and falloff radii, a damage factor, the kill
/// category and whether players are spared, convertible to and from the engine's shared
/// <see cref="ExplosionHit"/>.
/// </summary>
public sealed record Igi1ExplosionHit(
    Vector3d Position,
    float RadiusUnits,
    float FalloffUnits,
    float DamageFactor,
    WeaponCategory KilledBy = WeaponCategory.Grenade,
    bool SparesPlayers = false)
{
    /// <summary>
    /// Cast this hit onto the shared surface with no exempt target, the damage factor, the
    /// full and falloff radii, no shooter and this record as the source.
    /// </summary>
    public ExplosionHit ToShared() => new(Position, -1, DamageFactor,
        RadiusUnits, FalloffUnits, null, this);

    /// <summary>
    /// Lift a shared explosion back into this record with the default kill category and no
    /// players spared.
    /// </summary>
    public static Igi1ExplosionHit FromShared(in ExplosionHit hit) => new(
        hit.Position, hit.FullRange, hit.FalloffRange, hit.Damage,
        WeaponCategory.Grenade, false);
}
