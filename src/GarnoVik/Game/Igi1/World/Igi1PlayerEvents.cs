namespace GarnoVik.Game.Igi1.World;

using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.Weapons;
using GarnoVik.Game.Weapons;

/// <summary>The player's side of the shared weapon harm events. It uses its own loaded mission, harm
/// component, blast component and sounds, taken at construction time. A collision is always
/// accepted.</summary>
public sealed class Igi1PlayerEvents : IHumanEvents
{
    private readonly MissionWorld _mission;
    private readonly Igi1PlayerHarm _harm;
    private readonly Igi1Blasts _blasts;
    private readonly Igi1HumanSounds _sounds;

    public Igi1PlayerEvents(MissionWorld mission, Igi1PlayerHarm harm, Igi1Blasts blasts, Igi1HumanSounds sounds)
    {
        _mission = mission;
        _harm = harm;
        _blasts = blasts;
        _sounds = sounds;
    }


    public bool EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query)
    {
        // Every query is accepted, so all rounds reach the player.
        return true;
    }

    public void WeaponHit(HumanTask human, in WeaponHit hit)
    {
        if (hit.Context is Igi1WeaponHit igi1)
        {
            TakeRound(igi1);
            return;
        }

        // A hit with no IGI-specific context is rebuilt against the player's body, facing along
        // its yaw.
        var camera = _mission.Player;
        if (camera is not null)
        {
            TakeRound(Igi1WeaponHit.FromShared(hit, Igi1WeaponHit.Meet(hit, camera.Body.Position, new(-MathF.Sin(camera.Body.Yaw), MathF.Cos(camera.Body.Yaw), 0f))));
        }
    }

    public void ExplosionHit(HumanTask human, in ExplosionHit hit)
    {
        // A shared explosion without IGI context is converted before it is applied.
        var igi1 = hit.Context as Igi1ExplosionHit ?? Igi1ExplosionHit.FromShared(hit);
        _blasts.BlastPlayer(igi1.Position, igi1.RadiusUnits, igi1.FalloffUnits, igi1.DamageFactor, igi1.KilledBy);
    }

    /// <summary>Runs one round against the player. The round damages the struck zone and plays the impact.
    /// A live player grunts. The view shakes and the damage flash shows the round's direction. A live
    /// player is shoved along the round's line, and a killed one starts dying.</summary>
    public void TakeRound(Igi1WeaponHit round)
    {
        ArgumentNullException.ThrowIfNull(round);


        var camera = _mission.Player;
        if (camera is null)
        {
            // With no player loaded, the round is dropped without damage or effects.
            return;
        }

        var health = _mission.PlayerHealth;
        // The struck zone takes the round's damage.
        var hit = round.Hit;
        // The damage goes in before the dead check, so this round decides whether the player
        // grunts or dies.
        health.Apply(hit.Zone, round.DamageFactor);
        // The impact burst against the struck surface.
        _sounds.PlayBulletImpact(hit.Position, true);
        var travel = round.End - round.Origin;
        // The round's flight line in the camera's own frame, for the damage flash.
        var shakeForward = new Vector3f((float)travel.X, (float)travel.Y, (float)travel.Z);
        Vector3f localHit;
        var player = camera.Camera;
        // The transposed orientation maps the world direction into camera-local axes.
        localHit = player.Orientation.Transposed().Transform(shakeForward);
        var localDir = localHit;
        var dead = health.IsDead;
        if (!dead)
        {
            _harm.PlayPlayerGrunt();
        }
        _harm.InstallPlayerHitShake();
        _mission.DamageFlash.Hit(localDir, _mission.SoundRandom.NextSingle());
        if (!dead)
        {
            var distance = Math.Sqrt((travel.X * travel.X) + (travel.Y * travel.Y) + (travel.Z * travel.Z));
            // The shove is only along the horizontal plane, with a fixed strength of about 189.6
            // units along the unit direction, and it is skipped for a round with nearly zero
            // length.
            if (distance > 1e-06)
                camera.Body.AddHitShove((float)(travel.X / distance * 189.62962341308594), (float)(travel.Y / distance * 189.62962341308594));
        }
        // Health is read again after the shake and flash have run.
        if (health.IsDead)
            _harm.BeginPlayerDeath(round.Origin, hit.Zone, hit.Bone, round.Category);
    }

    bool IHumanEvents.EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query)
    {
        return EvaluateWeaponCollision(human, in query);
    }

    void IHumanEvents.WeaponHit(HumanTask human, in WeaponHit hit)
    {
        WeaponHit(human, in hit);
    }

    void IHumanEvents.ExplosionHit(HumanTask human, in ExplosionHit hit)
    {
        ExplosionHit(human, in hit);
    }
}
