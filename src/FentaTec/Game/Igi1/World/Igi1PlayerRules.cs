using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// The harm rules a player takes, whichever player is struck: rounds, blasts, blows, falls and
/// electric fences wound the target's health, its senses show and sound each one, and a lethal
/// one lays the body down.
/// </summary>
public sealed class Igi1PlayerRules
{
    /// <summary>The hit zone of a blunt blow from the front; blasts, falls and fences strike it too.</summary>
    private const int BluntFrontZone = 13;

    /// <summary>The hit zone of a blunt blow from behind.</summary>
    private const int BluntBackZone = 14;

    /// <summary>How far a blast pushes the body each tick, in world units.</summary>
    private const float BlastShoveUnitsPerTick = 758.5185f;

    /// <summary>How far a blast or fence shakes the view, in world units, at full strength.</summary>
    private const float ShakeUnits = 204.8f;

    /// <summary>How far a blast or fence turns the view, in radians, at full strength.</summary>
    private const float ShakeRadians = 0.01308997f;

    /// <summary>How long a blast's shake lasts, in ticks.</summary>
    private const int BlastShakeTicks = 90;

    /// <summary>How long a fence's shake lasts, in ticks.</summary>
    private const int FenceShakeTicks = 45;

    /// <summary>How far a round's knockback pushes the body, in world units.</summary>
    private const float RoundShoveUnits = 189.62962341308594f;

    private readonly IIgi1PlayerSurroundings _surroundings;

    public Igi1PlayerRules(IIgi1PlayerSurroundings surroundings) =>
        _surroundings = surroundings ?? throw new ArgumentNullException(nameof(surroundings));

    /// <summary>Told each time a round finds a player: the player, the shooter's tally, and whether it was a headshot.</summary>
    public Action<IHarmedPlayer, ShotTally, bool>? RoundTaken { get; set; }

    /// <summary>
    /// A round that found <paramref name="target"/>: the zone takes the damage (on the versus table
    /// the weapon's own damage, or a backstab's 1000), the impact sounds, the view shakes and flashes
    /// toward the shot, a survivor grunts and is knocked along the shot, and a lethal round begins the
    /// death once all that has played.
    /// </summary>
    public void TakeRound(IHarmedPlayer target, Igi1WeaponHit round)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(round);
        if (target.Rig is not { } rig)
        {
            return;
        }

        HumanHealth health = target.Health;
        HumanHit hit = round.Hit;
        float damage = health.Zones == HumanHitZoneTable.Versus
            ? Igi1VersusDamage.IsBackstab(round.Category, rig.Body.Position - round.Origin, rig.Body.Yaw)
                ? 1000f
                : Igi1VersusDamage.Of(round.Weapon, round.DamageFactor)
            : round.DamageFactor;
        health.Apply(hit.Zone, damage);
        if (round.Credit is { } credit)
        {
            // Zone 15 is the head.
            RoundTaken?.Invoke(target, credit, hit.Zone == HumanDamage.ProximityZone);
        }

        _surroundings.PlayBulletImpact(hit.Position);
        Vector3d travel = round.End - round.Origin;
        if (!health.IsDead)
        {
            target.Senses.Grunt();
        }

        target.Senses.HitShake();
        target.Senses.FlashFrom(new Vector3f((float)travel.X, (float)travel.Y, (float)travel.Z));
        if (!health.IsDead)
        {
            // A round whose end is its origin has no line to knock the body along.
            double length = travel.Length;
            if (length > 1.0e-6)
            {
                target.Shove(rig, (float)(travel.X / length * RoundShoveUnits), (float)(travel.Y / length * RoundShoveUnits));
            }
        }
        else
        {
            Die(target, round.Origin, hit.Zone, hit.Bone, round.Category);
        }
    }

    /// <summary>
    /// A blast near <paramref name="target"/>: the body is pushed away from it and the view shaken
    /// (full within three radii, fading out at nine), and the dose at the body's distance wounds
    /// the front zone and flashes every corner; a lethal dose begins the death.
    /// </summary>
    public void Blast(IHarmedPlayer target, Vector3d position, float radiusUnits, float falloffUnits,
        float damageFactor, WeaponCategory killedBy, float bodyRadiusUnits)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Rig is not { } rig || target.Health.IsDead)
        {
            return;
        }

        if (radiusUnits > 0)
        {
            // The push and shake are measured from the eye; the push is horizontal only.
            Vector3d away = rig.EyeUnits - position;
            double distance = away.Length;
            if (distance > 0 && distance < (radiusUnits + falloffUnits) * 1.5)
            {
                target.Shove(rig, (float)(away.X / distance * BlastShoveUnitsPerTick),
                    (float)(away.Y / distance * BlastShoveUnitsPerTick));
            }

            double beyondCore = distance - (radiusUnits * 3d);
            double strength = beyondCore < 0 ? 1 : 1 - (beyondCore / (radiusUnits * 6d));
            if (strength > 0)
            {
                target.Senses.Shake((float)(ShakeUnits * strength), (float)(ShakeRadians * strength), BlastShakeTicks);
            }
        }

        // The dose is measured from the body, not the eye.
        float dose = ExplosionDamage.Dose((float)(rig.Body.Position - position).Length,
            ExplosionDamage.EffectiveBodyRadius(bodyRadiusUnits), radiusUnits, falloffUnits, damageFactor);
        if (dose <= 0)
        {
            return;
        }

        target.Health.Apply(BluntFrontZone, dose);
        target.Senses.FlashCorners();
        if (target.Health.IsDead)
        {
            Die(target, position, BluntFrontZone, -1, killedBy);
        }
    }

    /// <summary>
    /// A blow from <paramref name="attacker"/>: the blunt zone facing the attacker takes the
    /// damage, a survivor grunts and the punch sounds, the view shakes and every corner flashes,
    /// and a lethal blow begins the death.
    /// </summary>
    public void Strike(IHarmedPlayer target, Vector3d attacker, float damage)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Rig is not { } rig || target.IsDead)
        {
            return;
        }

        Vector3d toAttacker = rig.Body.Position - attacker;
        float facing = rig.Body.Yaw;
        // The offset projected on the facing picks the zone: negative is a blow from the front.
        int zone = (toAttacker.X * -Math.Sin(facing)) + (toAttacker.Y * Math.Cos(facing)) < 0
            ? BluntFrontZone
            : BluntBackZone;
        target.Health.Apply(zone, damage);
        if (!target.Health.IsDead)
        {
            target.Senses.Grunt();
            target.Senses.Blow();
        }

        target.Senses.HitShake();
        target.Senses.FlashCorners();
        if (target.Health.IsDead)
        {
            Die(target, attacker, zone, -1, WeaponCategory.Knife);
        }
    }

    /// <summary>
    /// Begins <paramref name="target"/>'s death, once: the optics and weapons stop, and the body
    /// falls facing away from the blow with the death reaction of the zone struck.
    /// </summary>
    public void Die(IHarmedPlayer target, Vector3d from, int zone, int bone, WeaponCategory category)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Rig is not { } rig || target.IsDead)
        {
            return;
        }

        // The flag is set first, so anything the death sets off finds the player dead already.
        target.IsDead = true;
        rig.ResetOptics();
        rig.StopWeaponsForDeath();

        int clip = HumanPlayerDeath.Choose(zone, target.Health.Zones, _surroundings.ShotRandom.Next(2));
        Vector3d feet = rig.Body.Position;
        Vector3d toBody = feet - from;
        // Horizontal distance only: a blow from straight above or below keeps the current yaw.
        double across = Math.Sqrt((toBody.X * toBody.X) + (toBody.Y * toBody.Y));
        float facing = across > 1e-6 ? (float)Math.Atan2(toBody.X / across, -(toBody.Y / across)) : rig.Body.Yaw;
        Vector3f velocity = rig.Body.Velocity;
        PlayerFall fall = new(clip, feet, facing, bone, toBody, category, new Vector3d(velocity.X, velocity.Y, velocity.Z));
        target.Senses.Died(in fall);
    }

    /// <summary>
    /// A landing the walk resolved (its damage already applied): the view kicks, the landing and
    /// impact sounds play, soldiers in earshot may hear it, a damaging one flashes, and a lethal
    /// one begins the death.
    /// </summary>
    public void Land(IHarmedPlayer target, HumanFallImpact impact)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Rig is not { } rig)
        {
            return;
        }

        // The view is kicked before the landing sound, so the sound plays along the new view.
        rig.InstallLandingViewKick(impact.ViewKickUnits);
        if (rig.TakeLandingSound() is { } landing)
        {
            _surroundings.PlayLanding(landing);
        }

        if (!string.IsNullOrEmpty(impact.SoundName))
        {
            target.Senses.Sound(impact.SoundName);
        }

        _surroundings.HearLanding(rig.Body.Position, impact.HearingRadiusUnits);
        if (impact.Damage <= 0)
        {
            return;
        }

        target.Senses.FlashCentre();
        _surroundings.Logger.Information("Player",
            $"Fall impact {impact.SpeedMetresPerSecond:F2} m/s dealt {impact.Damage:F3} ({target.Health.RemainingFraction:P0} left), sound '{impact.SoundName}'.");
        if (target.Health.IsDead)
        {
            Die(target, rig.Body.Position, BluntFrontZone, -1, WeaponCategory.None);
        }
    }

    /// <summary>
    /// A fence contact: the shock's dose wounds the player, the view shakes and every corner
    /// flashes, a survivor hears the spark, and a lethal shock begins the death from the fence.
    /// </summary>
    public void Shock(IHarmedPlayer target, WorldInteraction fence, float dose)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(fence);
        if (target.Rig is not { } rig || target.Health.IsDead)
        {
            return;
        }

        Vector3d at = rig.Body.Position;
        _surroundings.Logger.Information("Player.Fence",
            $"contact task={fence.Task.Id} powered={(fence.IsElectrified ? "true" : "false")} healthBefore={target.Health.RemainingFraction:P0} position=({at.X:F0},{at.Y:F0},{at.Z:F0})");
        ElectricFenceShock shock = ElectricFenceContact.Shock(target.Health, dose);
        if (shock.Damage <= 0)
        {
            _surroundings.Logger.Warning("Player.Fence",
                $"contact produced no damage task={fence.Task.Id} health={target.Health.RemainingFraction:P0} hits={target.Health.Hits}.");
            return;
        }

        // The fence shakes at full strength for three times a blow's span.
        target.Senses.Shake(ShakeUnits, ShakeRadians, FenceShakeTicks);
        target.Senses.FlashCorners();
        if (!shock.IsLethal)
        {
            target.Senses.Sound("elfence_spark1");
        }

        _surroundings.Logger.Information("Player",
            $"Electric fence shock dealt {shock.Damage:F3} ({target.Health.RemainingFraction:P0} left).");
        if (shock.IsLethal)
        {
            // The fence's anchor is the blow's origin, so the body falls facing away from it.
            Die(target, fence.Anchor, BluntFrontZone, -1, WeaponCategory.None);
        }
    }

    /// <summary>
    /// Brings <paramref name="target"/> back with full health and its weapons, standing afresh at
    /// <paramref name="at"/> when given (else where it lies), facing <paramref name="facing"/>.
    /// </summary>
    public static void Revive(IHarmedPlayer target, Vector3d? at, float facing)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.Health.Reset();
        target.IsDead = false;
        if (target.Rig is { } rig)
        {
            rig.ReviveWeapons();
            if (at is { } feet)
            {
                rig.StandAfresh(feet, facing, 0f);
            }
            else
            {
                rig.Body.Yaw = facing;
            }
        }

        target.Senses.Revived();
    }
}
