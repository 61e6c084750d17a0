using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// How a shot becomes the ragdoll's share of its momentum, then how that share is taken across the
/// rig.
/// </summary>
public static class RagdollImpulse
{
    /// <summary>The dynamics' integer units per metre.</summary>
    public const double UnitsPerMetre = 4096;

    /// <summary>The dynamics' ticks per second.</summary>
    public const double TicksPerSecond = 30;

    /// <summary>The scale applied to a weapon's momentum.</summary>
    public const double CinematicScale = 4;

    /// <summary>Each hop the impulse travels across the rig weighs its share by this base raised
    /// to the number of hops.</summary>
    public const double SpreadPerHop = .55;

    /// <summary>Any further and the card is zero.</summary>
    public const int SpreadReach = 6;

    /// <summary>The share of the momentum given to the whole body as velocity; the rest goes
    /// across the skeleton by <see cref="RagdollImpulse.Apply"/>'s share card.</summary>
    public const double BodyShare = .3;

    /// <summary>The upward component added to a blast's direction before it is normalised
    /// again.</summary>
    public const double BlastLift = 0.5;

    /// <summary>The impulse a weapon category delivers, in newton-seconds.</summary>
    public static double NewtonSecondsOf(WeaponCategory category) => category switch
    {
        WeaponCategory.Pistol => 2.9,
        WeaponCategory.Gun => 6.8,
        WeaponCategory.Knife => 0.5,
        WeaponCategory.Grenade => 40,
        WeaponCategory.ProximityMine => 40,
        _ => 3,
    };

    /// <summary>
    /// One gun's momentum on the rig's own scale.
    /// </summary>
    public static double MomentumOf(RagdollSkeleton rig,
                                    WeaponCategory category,
                                    double scale)
    {
        ArgumentNullException.ThrowIfNull(rig);
        // The momentum grows with the rig's total mass. For a pistol at scale 1: 2.9/80 × 4 ×
        // 4096/30 ≈ 19.8 per unit of TotalMass.
        return NewtonSecondsOf(category) / 80 * CinematicScale * scale
               * UnitsPerMetre / TicksPerSecond * rig.TotalMass;
    }

    /// <summary>Spreads one body's share across the graph by hops, generation by generation:
    /// a body gets the share times <see cref="SpreadPerHop"/> raised to its distance in hops
    /// from the hit body.</summary>
    public static void Apply(RagdollBody body, int bone,
                             Vector3d travel, double momentum,
                             bool blast = false, Vector3d? at = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        Vector3d direction = travel.Normalized();
        // A zero-length travel or zero momentum returns before anything is applied, including the
        // whole-body velocity.
        if (direction.LengthSquared <= 0 || momentum == 0) return;

        // A blast travelling along (1,0,0) becomes (1,0,0.5)/1.118, so it rises about 0.447.
        if (blast) direction = (direction + new Vector3d(0, 0, RagdollImpulse.BlastLift)).Normalized();

        // Dividing by the total mass turns the body's 30% share of the momentum into a velocity.
        body.AddVelocity(direction * (momentum * RagdollImpulse.BodyShare
            / body.Rig.TotalMass));

        // A bone index out of range falls back to body 0.
        int root = bone >= 0 && bone < body.BoneCount ? body.Rig.BodyOf(bone) : 0;
        Vector3d spin = Vector3d.Zero;
        if (at is { } struck)
        {
            // A struck point, when given, overrides the bone. The spread starts from the body
            // nearest that point.
            root = body.NearestBody(struck, out Vector3d centre);
            spin = new Vector3d(0, 0, struck.Z - centre.Z);
        }

        double total = 0;
        for (int i = 0; i < body.BodyCount; i++)
        {
            int hops = body.Rig.HopsBetween(root, i);
            if (hops <= SpreadReach) total += System.Math.Pow(SpreadPerHop, hops);
        }
        // With no body within reach, only the whole-body velocity is applied.
        if (total <= 0) return;
        // 0.7 is the remainder after BodyShare, so the per-body impulses together add up to 70% of
        // the momentum. With the root and two neighbours one hop away, total is 1 + 2×0.55 = 2.1.
        // The root then gets 0.333·momentum and each neighbour gets 0.183·momentum.
        double share = momentum * 0.7 / total;
        for (int i = 0; i < body.BodyCount; i++)
        {
            int hops = body.Rig.HopsBetween(root, i);
            if (hops <= SpreadReach)
                body.AddBodyImpulse(i, direction * (share * System.Math.Pow(SpreadPerHop, hops)),
                    i == root ? spin : Vector3d.Zero);
        }
    }
}
