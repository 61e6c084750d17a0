using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>Routes weapon and explosion hits on the player into the mission's shared harm rules.</summary>
public sealed class Igi1PlayerEvents : IHumanEvents
{
    private readonly MissionWorld _mission;
    private readonly Igi1PlayerHarm _harm;

    /// <param name="mission">Mission state this player lives in.</param>
    /// <param name="harm">Shared wound-and-death rules applied to the player.</param>
    public Igi1PlayerEvents(MissionWorld mission, Igi1PlayerHarm harm)
    {
        _mission = mission;
        _harm = harm;
    }

    /// <inheritdoc />
    public bool EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query) => true;

    /// <inheritdoc />
    public void WeaponHit(HumanTask human, in WeaponHit hit)
    {
        // Hits that already carry igi1 context keep their own meeting point and direction and skip
        // the facing-based reconstruction below.
        if (hit.Context is Igi1WeaponHit igiHit)
        {
            TakeRound(_harm.Own, igiHit);
            return;
        }
        // Generic hit: direction from the player's facing.
        if (_mission.Player is not { } rig) return;
        // The facing yaw is turned into a unit direction on the ground plane, so a shot carrying
        // no igi1 context is treated as arriving along the player's facing axis; yaw 0 gives (0,
        // 1, 0).
        var fromShot = new Vector3f(-MathF.Sin(rig.Body.Yaw), MathF.Cos(rig.Body.Yaw), 0f);
        TakeRound(_harm.Own, Igi1WeaponHit.FromShared(in hit, Igi1WeaponHit.Meet(in hit, rig.Body.Position, fromShot)));
    }

    /// <inheritdoc />
    public void ExplosionHit(HumanTask human, in ExplosionHit hit)
    {
        // Blasts from shared code lack igi1 context and are converted, so both kinds reach the
        // same blast rules.
        var blast = hit.Context as Igi1ExplosionHit ?? Igi1ExplosionHit.FromShared(in hit);
        _harm.BlastPlayer(_harm.Own, blast.Position, blast.RadiusUnits, blast.FalloffUnits,
            blast.DamageFactor, blast.KilledBy);
    }

    /// <summary>Applies an igi1 round to the own player.</summary>
    public void TakeRound(Igi1WeaponHit round) => TakeRound(_harm.Own, round);

    /// <summary>Applies an igi1 round to any harm target — own or AI player.</summary>
    public void TakeRound(IHarmedPlayer target, Igi1WeaponHit round) => _harm.TakeRound(target, round);

    /// <summary>
    /// Explicit interface members forward to the public methods so interface and direct callers
    /// share one code path.
    /// </summary>
    bool IHumanEvents.EvaluateWeaponCollision(HumanTask human, in WeaponCollisionQuery query)
        => EvaluateWeaponCollision(human, in query);

    void IHumanEvents.WeaponHit(HumanTask human, in WeaponHit hit) => WeaponHit(human, in hit);

    void IHumanEvents.ExplosionHit(HumanTask human, in ExplosionHit hit) => ExplosionHit(human, in hit);
}
