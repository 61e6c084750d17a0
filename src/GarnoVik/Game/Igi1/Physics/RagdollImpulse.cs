using GarnoVik.Core.Numerics;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.Igi1.Physics;
/// <summary>
/// Turns a weapon category into a shove and spreads it across a body.
/// </summary>
public static class RagdollImpulse
{
    /// <summary>
    /// Game units per metre.
    /// </summary>
    public const double UnitsPerMetre = 4096.0;

    /// <summary>
    /// Simulation ticks per second.
    /// </summary>
    public const double TicksPerSecond = 30.0;

    /// <summary>
    /// Back-fitted cinematic momentum multiplier.
    /// </summary>
    public const double CinematicScale = 30.0;

    /// <summary>
    /// Fraction of the impulse retained at each step from the struck bone.
    /// </summary>
    public const double SpreadPerHop = 0.55;

    /// <summary>
    /// Maximum bone-hop reach of an impulse.
    /// </summary>
    public const int SpreadReach = 6;

    /// <summary>
    /// Share delivered as whole-body momentum, the rest being the struck bone plus spread.
    /// </summary>
    public const double BodyShare = 0.7;

    /// <summary>
    /// Raw muzzle momentum of a weapon category, in newton-seconds.
    /// </summary>
    /// <param name="category">Classified weapon category.</param>
    /// <returns>N*s of raw muzzle momentum before the cinematic multiplier.</returns>
    public static double NewtonSecondsOf(WeaponCategory category) => category switch
    {
        WeaponCategory.Pistol => 2.9,
        WeaponCategory.Rifle => 6.8,
        WeaponCategory.Heavy => 12.8,
        WeaponCategory.Shotgun => 0.5,
        WeaponCategory.Launcher => 40.0,
        WeaponCategory.Explosive => 40.0,
        _ => 3.0,
    };

    /// <summary>
    /// Weapon impulse scaled to <paramref name="rig"/>'s total mass.
    /// </summary>
    /// <param name="rig">Rig whose mass the impulse should scale to.</param>
    /// <param name="category">Classified weapon category.</param>
    /// <param name="scale">Cinematic momentum multiplier.</param>
    /// <returns>Newton-seconds for the rig's mass.</returns>
    public static double MomentumOf(RagdollSkeleton rig, WeaponCategory category, double scale)
    {
        System.ArgumentNullException.ThrowIfNull(rig);
        // The division by 80 normalises the figure to an 80 kg reference before it is multiplied
        // back up by the rig's mass. For a rifle with scale 1: 6.8 / 80 * 30 * 4096 / 30 ≈ 348 per
        // kilogram of rig mass per tick.
        return NewtonSecondsOf(category) / 80.0 * CinematicScale * scale * UnitsPerMetre / TicksPerSecond
            * rig.TotalMass;
    }

    /// <summary>
    /// Shoves one body at its hit bone: most as whole-body velocity along <paramref name="travel"/>, the rest spread along the bone chain from the struck bone,
    /// weakening with each hop. Momentum is conserved either way.
    /// </summary>
    /// <param name="body">Body to shove; must have at least one bone.</param>
    /// <param name="bone">Struck bone.</param>
    /// <param name="travel">Direction the round flew; no effect when zero.</param>
    /// <param name="momentum">Impulse in newton-seconds.</param>
    public static void Apply(RagdollBody body, int bone, Vector3d travel, double momentum)
    {
        System.ArgumentNullException.ThrowIfNull(body);
        var direction = travel.Normalized();
        // A zero travel vector normalises to zero length, and a zero momentum has nothing to
        // deliver, so both return before any velocity changes.
        if (direction.LengthSquared <= 0.0 || momentum == 0.0) return;

        // The body share first, applied to the mass as a whole: velocity, exactly p/m with no rotation, no spin. The rest then SPREADS with the hops.
        body.AddVelocity(direction * (momentum * BodyShare / body.Rig.TotalMass));

        // An out-of-range bone index falls back to bone 0 instead of throwing.
        var struck = bone >= 0 && bone < body.BoneCount ? bone : 0;
        // First pass sums the hop weights so the spread share can be normalised. For example, the
        // struck bone plus two neighbours gives 1 + 0.55 + 0.55 = 2.1.
        var weight = 0.0;
        for (var other = 0; other < body.BoneCount; other++)
        {
            var hops = body.Rig.HopsBetween(struck, other);
            // Bones farther than SpreadReach hops get no weight, and since 0.55^0 = 1 the struck
            // bone always counts.
            if (hops <= SpreadReach) weight += System.Math.Pow(SpreadPerHop, hops);
        }
        // This is reached only when no bone lies within reach, and then the spread share is never
        // delivered.
        if (weight <= 0.0) return;

        // Dividing by the summed weight makes the per-bone impulses add up to exactly (1 -
        // BodyShare) of the momentum, so the total is conserved. With weight 2.1 the struck bone
        // gets 0.3 / 2.1 ≈ 14% and each neighbour about 8%.
        var unit = momentum * (1.0 - BodyShare) / weight;
        for (var other = 0; other < body.BoneCount; other++)
        {
            var hops = body.Rig.HopsBetween(struck, other);
            // This must use the same reach test as the weighting pass, or the pieces would no
            // longer sum to the spread share.
            if (hops > SpreadReach) continue;
            body.AddImpulse(other, direction * (unit * System.Math.Pow(SpreadPerHop, hops)));
        }
    }
}
