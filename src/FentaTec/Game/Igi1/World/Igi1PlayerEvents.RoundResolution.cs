/*
 * Turns incoming weapon and explosion hits into harm on a player. A weapon hit that already
 * carries an IGI-1 payload goes straight to round resolution. A shared hit is first rebuilt from
 * the player camera's position and a facing axis taken from its yaw, and it is dropped when the
 * mission has no player. Explosions get a similar conversion and go to blast resolution. Resolving
 * a round applies damage, raises the taken-round callback, plays the impact, shakes and flashes
 * the view, shoves a survivor along the shot line and starts death when health runs out.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Resolves IGI-1 weapon ammunition and blast payloads into the mission-owned player <c>Own</c>.
/// </summary>
public sealed class Igi1PlayerEvents(MissionWorld mission, Igi1PlayerHarm harm,
    Igi1Blasts blasts, Igi1HumanSounds sounds) : IHumanEvents
{
    /// <summary>
    /// Accepts every weapon collision.
    /// </summary>
    public bool EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query) => true;

    public void WeaponHit(HumanTask human, in WeaponHit hit)
    {
        if (hit.Context is Igi1WeaponHit igi1)
        {
            TakeRound(harm.Own, igi1);
        }
        else if (mission.Player is { } camera)
        {
            float yaw = camera.Body.Yaw;
            // The axis rotates +Y by the yaw, so yaw 0 gives (0, 1, 0) and a yaw of π/2 gives (-1,
            // 0, 0).
            Vector3f facingAxis = new(-MathF.Sin(yaw), MathF.Cos(yaw), 0f);
            Igi1WeaponHit compatible = Igi1WeaponHit.FromShared(in hit,
                Igi1WeaponHit.Meet(in hit, camera.Body.Position, facingAxis));
            TakeRound(harm.Own, compatible);
        }
    }

    public void ExplosionHit(HumanTask human, in ExplosionHit hit)
    {
        // Uses the IGI-1 payload when present, and otherwise converts the shared hit.
        Igi1ExplosionHit payload = hit.Context as Igi1ExplosionHit ?? Igi1ExplosionHit.FromShared(in hit);
        blasts.BlastPlayer(
            harm.Own,
            payload.Position,
            payload.RadiusUnits,
            payload.FalloffUnits,
            payload.DamageFactor,
            payload.KilledBy);
    }

    /// <summary>Resolve one round on the mission-owned player <c>Own</c>.</summary>
    public void TakeRound(Igi1WeaponHit round)
    {
        TakeRound(harm.Own, round);
    }

    /// <summary>Resolve one round on <paramref name="target"/>.</summary>
    public void TakeRound(IHarmedPlayer target, Igi1WeaponHit round)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(round);
        // A target with no camera rig takes nothing: no damage, no callbacks and no effects.
        PlayerCamera? camera = target.Rig;
        if (camera is null)
        {
            return;
        }
        HumanHealth health = target.Health;
        HumanHit hit = round.Hit;
        // Under the Versus zone table, a backstab does a flat 1000 and any other hit does
        // per-weapon versus damage. Under any other table the round's DamageFactor is applied as
        // is.
        float damage = health.Zones == HumanHitZoneTable.Versus
            ? Igi1VersusDamage.IsBackstab(round.Category, camera.Body.Position - round.Origin, camera.Body.Yaw)
                ? 1000f
                : Igi1VersusDamage.Of(round.Weapon, round.DamageFactor)
            : round.DamageFactor;
        health.Apply(hit.Zone, damage);
        // The head flag is true only when the hit zone equals the Head bone value.
        harm.RoundTaken?.Invoke(target, round.Credit, hit.Zone == (int)Igi1PlayerBone.Head);
        sounds.PlayBulletImpact(hit.Position, true, 0);
        Vector3d delta = round.End - round.Origin;
        // The grunt plays only if the player survived the damage just applied.
        if (!health.IsDead)
        {
            target.Senses.Grunt();
        }
        target.Senses.HitShake();
        target.Senses.FlashFrom(new((float)delta.X, (float)delta.Y, (float)delta.Z));
        if (!health.IsDead)
        {
            // Adds a straight along-line knockback.
            double length = Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y) + (delta.Z * delta.Z));
            // The length check avoids dividing by zero. Only X and Y are used, so the shove is
            // horizontal; for example, delta (3, 4, 0) has length 5 and gives a shove of about
            // (113.78, 151.70).
            if (length > 1.0e-6)
            {
                const float ShoveUnits = 189.62962341308594f;
                HarmedPlayerBody.Shove(target, camera,
                    (float)(delta.X / length * ShoveUnits), (float)(delta.Y / length * ShoveUnits));
            }
        }
        if (health.IsDead)
        {
            harm.BeginPlayerDeath(target, round.Origin, hit.Zone, hit.Bone, round.Category);
        }
    }

    /// <summary>
    /// The explicit interface members forward to the public methods.
    /// </summary>
    bool IHumanEvents.EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query) => EvaluateWeaponCollision(human, in query);
    void IHumanEvents.WeaponHit(HumanTask human, in WeaponHit hit) => WeaponHit(human, in hit);
    void IHumanEvents.ExplosionHit(HumanTask human, in ExplosionHit hit) => ExplosionHit(human, in hit);
}
