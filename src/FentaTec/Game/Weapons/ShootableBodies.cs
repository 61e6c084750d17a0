using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.Weapons;

/// <summary>Something a round can hit outright rather than only bounce off.</summary>
public interface IShootableBodies
{
    /// <summary>
    /// Enumerated afresh for every shot, so a source may build its bodies per call.
    /// </summary>
    IEnumerable<IShootableBody> Bodies();

    /// <summary>A round heard somewhere short of the bodies — a close pass or a close hit.</summary>
    void RoundPassed(Vector3d origin, Vector3d target, GameTask struck);

    /// <summary>
    /// A round passing through the ranks — the first the team hears of the shot, test clear or not
    /// (<c>CHumanBody::HandleShotPassed</c>'s <c>CharacterCast</c>). Only then can a round name the
    /// gun's shooter to another officer; a level's bodies have none.
    /// </summary>
    void RoundCast(Vector3d origin, Vector3d target, GameTask shooter) { }

    /// <summary>The scale each struck body's damage is taken at.</summary>
    float DamageScale => 1.0f;
}

/// <summary>The bodies on a map or in a level — a level's mission-placed actors produce them.</summary>
public sealed class LevelBodies
{
    /// <summary>
    /// Source order is the order RoundCast and RoundPassed are delivered. On equal hit distances it
    /// also decides which body wins.
    /// </summary>
    private readonly List<IShootableBodies> _sources = new();

    /// <summary>
    /// This is the live list, so Add, Remove and Clear show through it at once.
    /// </summary>
    public IReadOnlyList<IShootableBodies> Sources => _sources;

    public void Add(IShootableBodies source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _sources.Add(source);
    }

    /// <summary>
    /// Returns false if the source was never added.
    /// </summary>
    public bool Remove(IShootableBodies source) => _sources.Remove(source);

    public void Clear() => _sources.Clear();

    /// <summary>
    /// The world's body test (<c>FentaTecEngine::HandleShot</c>): the shot either meets the map and
    /// stops short of the target, or passes through to one of the bodies it crosses. The first hit is
    /// returned, and the whole team overhears it and the round's crack; <paramref name="hitFor"/>
    /// describes the point of impact for the body that was struck.
    /// </summary>
    public bool Shoot(
        Vector3d origin,
        Vector3d target,
        GameTask shooter,
        Func<HumanHit, WeaponHit> hitFor,
        out HumanHit hit)
        => Shoot(_sources, origin, target, shooter, double.PositiveInfinity, alreadyHeard: false, hitFor, out hit);

    /// <summary>
    /// The same test with the rest of the answer the weapon's rules need: a round cast past a
    /// target's anti-shoot distance must miss it rather than kill it, and one already heard is not
    /// cast again (<c>CHumanBody::HandleShotPassed</c> forwarding to the other officers).
    /// </summary>
    public bool Shoot(
        Vector3d origin,
        Vector3d target,
        GameTask shooter,
        double stopDistance,
        bool alreadyHeard,
        Func<HumanHit, WeaponHit> hitFor,
        out HumanHit hit)
        => Shoot(_sources, origin, target, shooter, stopDistance, alreadyHeard, hitFor, out hit);

    /// <summary>
    /// The same test over every level's bodies: each of them hears the round through
    /// <see cref="IShootableBodies.RoundCast"/> first, then the nearest body any of them meets is taken.
    /// </summary>
    public static bool Shoot(
        IReadOnlyList<IShootableBodies> sources,
        Vector3d origin,
        Vector3d target,
        GameTask shooter,
        double stopDistance,
        bool alreadyHeard,
        Func<HumanHit, WeaponHit> hitFor,
        out HumanHit hit)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(hitFor);

        // The hit stays default unless a body is met, and callers get that on a false return.
        hit = default;
        IShootableBody? struck = null;
        float damageScale = 1.0f;
        // A single query is built per shot and shared by every body's collision check.
        var test = new WeaponCollisionQuery(shooter, null, 1.0f);
        foreach (IShootableBodies source in sources)
        {
            // Every source hears the cast of a round not already heard before any body is tested,
            // even if nothing is hit in the end.
            if (!alreadyHeard)
            {
                source.RoundCast(origin, target, shooter);
            }
        }

        foreach (IShootableBodies source in sources)
        {
            foreach (IShootableBody body in source.Bodies())
            {
                // A body that is not a collision target cannot be hit at all
                // (HumanBody::CanBeCollidedByWeapon) — mission-placed roster actors are.
                if (body.Task is IWeaponCollisionTarget target2 && !target2.EvaluateWeaponCollision(in test))
                {
                    continue;
                }

                // Strict less-than keeps the first body found when two meets are the same distance
                // away.
                if (body.TryMeet(origin, target, out HumanHit meet) && (struck is null || meet.Distance < hit.Distance))
                {
                    hit = meet;
                    struck = body;
                    // The scale comes from the source that owns the nearest body, not from the
                    // last one tested.
                    damageScale = source.DamageScale;
                }
            }
        }

        // A hit at or beyond the stop distance does not count: the round stops short of it.
        if (struck is not null && hit.Distance >= stopDistance)
        {
            hit = default;
            struck = null;
        }

        // A miss, or an exit hit, is reported with no struck task. Reporting is skipped entirely
        // for a round already heard, so no source hears it twice.
        if (!alreadyHeard)
        {
            foreach (IShootableBodies source in sources)
            {
                source.RoundPassed(origin, target, hit.IsExit ? null : struck?.Task);
            }
        }

        if (struck is null)
        {
            return false;
        }

        // An exit hit still returns true but deals no damage.
        if (!hit.IsExit)
        {
            // The body itself is asked before its task, so a body that takes hits directly wins
            // over its task.
            IWeaponHitTarget? damageHit = struck as IWeaponHitTarget ?? (struck.Task as IWeaponHitTarget);
            if (damageHit is not null)
            {
                WeaponHit weaponHit = hitFor(hit);
                // A scale of exactly 1 passes the hit through untouched. At 0.5, damage of 40
                // becomes 20.
                damageHit.WeaponHit(damageScale != 1.0f
                    ? weaponHit with { Damage = weaponHit.Damage * damageScale }
                    : weaponHit);
            }
        }

        return true;
    }
}
