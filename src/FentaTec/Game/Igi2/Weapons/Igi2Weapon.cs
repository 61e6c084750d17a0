using System;
using System.Collections.Generic;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Game;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.Igi2.Weapons;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>Weapon category numbers used by the fire handlers.</summary>
internal static class Igi2WeaponCategory
{
    public const int Grenade = 4;
    public const int ProximityMine = 5;
    public const int Flashbang = 6;
    public const int SmokeGrenade = 7;
    public const int Medipack = 8;
    public const int ThermoChemical = 11;
    public const int Binoculars = 12;

    /// <summary>Grenades, mines, flashbangs, smoke grenades and medipacks
    /// are carried as rounds.</summary>
    public static bool IsCarriedAsRounds(int category) =>
        category >= Grenade && category <= Medipack;
}

/// <summary>
/// The knife's fire: a fan of line traces spread across the task's trace
/// field of view (angles in radians, computed through the x87 single
/// chain), stopping at the first trace that hits something.
/// </summary>
public sealed class Igi2KnifeFire : IIgi2FireHandler
{
    public const double Reach = 12288d;
    public const float Kick = 0.01f;
    public const float KickDamping = 0.1f;
    public const string StabSound = "stab_01";
    private const float DegreesToRadians = (float)(Math.PI / 180);

    private static readonly string[] PunchSounds =
    {
        "punched_01",
        "punched_02"
    };

    private readonly WorldLineTrace _trace = new WorldLineTrace(1);

    public bool HasRelease => false;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        Igi2KnifeTask knife = (Igi2KnifeTask)request.FireTypeParameters;
        // Each trace advances by TraceFOV / Traces degrees, converted to radians. For example, a
        // 60° field with 4 traces steps 15° (about 0.2618 rad). A Traces value of zero divides by
        // zero, but the loop then never runs.
        float angleStep = ((X87Single)knife.TraceFOV / (X87Single)knife.Traces * (X87Single)DegreesToRadians).F;
        // The fan starts at minus half the field, so with 60° the first trace is at -30° and the
        // last at +15°. The fan begins at the left edge and never reaches the right edge.
        float angle = ((X87Single)(knife.TraceFOV * -0.5f) * (X87Single)DegreesToRadians).F;
        for (int trace = 0; trace < knife.Traces; trace++)
        {
            // The first trace that hits ends the sweep, so at most one target is struck per swing.
            if (Stab(in request, knife, angle))
                break;
            // The angle accumulates through the x87 single chain rather than being computed as
            // start + i*step, so rounding builds up across the traces.
            angle = ((X87Single)angle + (X87Single)angleStep).F;
        }

        // The delay is given in 30 Hz ticks. For example, 0.5 s gives 15 ticks.
        int delay = X87Single.ToInt32((X87Single)knife.DelaySeconds * (X87Single)30f);
        // The fire sound plays whether or not any trace hit.
        request.Weapon.Effects.PlaySound(0, knife.FireSound, false);
        return new Igi2FireResult(0, delay, KickDamping, 1f, Kick, Kick);
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => default;

    /// <summary>One opaque portal-free line trace from the weapon position
    /// along the facing axis rotated by <paramref name="angle"/>. Nothing
    /// hit → false. A human hit plays the stab sound (weapon type 3) or a
    /// random punch sound, a world hit plays the hit material's knife
    /// sound; a hit target then receives a weapon hit with the knife's
    /// damage factor.</summary>
    private bool Stab(in Igi2FireRequest request, Igi2KnifeTask knife, float angle)
    {
        IIgi2GunShotWorld? world = request.Weapon.World;
        if (world is null)
            return false;

        // Only the second column of the rotated pose (elements 1, 4, 7) is used as the facing
        // axis.
        float[] probe = Igi2Pose.RotateGamma(request.Orientation, angle);
        Vector3f facing = new Vector3f(probe[1], probe[4], probe[7]);
        Vector3d origin = request.Position;
        _trace.Starts[0] = origin;
        _trace.Ends[0] = new Vector3d(
            ((X87Single)origin.X + (X87Single)facing.X * (X87Single)Reach).Value,
            ((X87Single)origin.Y + (X87Single)facing.Y * (X87Single)Reach).Value,
            ((X87Single)origin.Z + (X87Single)facing.Z * (X87Single)Reach).Value);
        // The trace state is shared across calls, so every field is reset before each trace.
        _trace.Mesh = 0;
        _trace.TracePortals = false;
        _trace.IgnoreMaterial = 0;
        var query = new WeaponCollisionQuery(request.Operator, null, 1f);
        // A collision target can veto inclusion through EvaluateWeaponCollision, and any other
        // owner is always included.
        _trace.Includes = owner => owner is not IWeaponCollisionTarget target || target.EvaluateWeaponCollision(ref query);
        world.Collision.TraceLines(_trace, uint.MaxValue);

        WorldIntersection intersection = _trace.Intersections[0];
        if (!intersection.IsHit || intersection.HitObject is not { } hit)
            return false;

        string? sound = null;
        if (world.IsHuman(hit))
            sound = request.WeaponType.WeaponType == 3 ? StabSound : PunchSounds[(int)request.Operator.Random.NextBounded(2)];
        else if (intersection.EnterMaterial is { } material)
            sound = world.Materials[material]?.KnifeHitSound ?? string.Empty;
        if (sound is not null)
            request.Weapon.ImpactEffects.NewSound(sound, intersection.Position);

        // The handler is preferred over the owner as the hit target. A hit without either still
        // ends the sweep.
        if (((object?)hit.Handler ?? hit.Owner) as IWeaponHitTarget is { } target)
        {
            var hits = new Igi2WeaponHit(intersection, knife.DamageFactor, facing, request.Operator, request.WeaponType, null, null);
            // Typed targets receive the hit by reference without conversion, and others receive a
            // converted shared copy.
            if (target is IIgi2WeaponHitTarget typed)
                typed.WeaponHit(in hits);
            else
            {
                WeaponHit shared = hits.ToShared();
                target.WeaponHit(ref shared);
            }
        }
        return true;
    }
}

/// <summary>The laser designator's handler: continuous — firing re-aims
/// the laser every tick (<see cref="IIgi2FireHandler.HasRelease"/>), one
/// opaque portal-free line trace along the aim, the hit's owner resolved
/// to its level task. Switching the hit task restamps the lock clock;
/// nothing hit drops the lock.</summary>
internal sealed class Igi2LaserDesignatorFire : IIgi2FireHandler
{
    private readonly WorldLineTrace _trace = new WorldLineTrace(1);

    public bool HasRelease => true;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        // The dot is forced on before any early return, so it lights even when there is no
        // designator state or world.
        Igi2WeaponItem? current = request.Weapon.Inventory.Current;
        if (current is not null)
            current.IsLaserDotOn = true;
        if (request.Weapon.LaserDesignator is not { } state || request.Weapon.World is not { } world)
            return Igi2FireResult.Nothing;
        var shot = (Igi2LaserDesignatorTask)request.FireTypeParameters;

        float[] probe = request.Orientation;
        // Range is scaled by 4096. For example, a range of 3 gives a trace length of 12288.
        X87Single length = (X87Single)shot.Range * (X87Single)4096d;
        Vector3d origin = request.Position;
        _trace.Starts[0] = origin;
        _trace.Ends[0] = new Vector3d(
            ((X87Single)probe[1] * length + (X87Single)origin.X).Value,
            (length * (X87Single)probe[4] + (X87Single)origin.Y).Value,
            (length * (X87Single)probe[7] + (X87Single)origin.Z).Value);
        _trace.Mesh = 0;
        _trace.TracePortals = false;
        _trace.IgnoreMaterial = 0;
        var query = new WeaponCollisionQuery(request.Operator, null, 1f);
        _trace.Includes = owner => owner is not IWeaponCollisionTarget target || target.EvaluateWeaponCollision(ref query);
        world.Collision.TraceLines(_trace, uint.MaxValue);

        WorldIntersection intersection = _trace.Intersections[0];
        if (!intersection.IsHit || intersection.HitObject is not { } hit)
        {
            // With nothing hit, the lock is dropped, which clears both the task and the clock.
            // IsLockedOn is left untouched.
            state.LoseLock();
            return Igi2FireResult.Nothing;
        }

        // A collision owner resolves to its level task when one is known.
        object? target2 = hit.Owner is Igi2CollisionOwner human
            ? state.TaskById(human.LevelId) ?? human
            : hit.Owner;
        // The clock restarts only when the latched task changes, so holding on the same target
        // keeps the original TickFirstHit.
        if (state.HitTask != target2)
        {
            state.HitTask = target2;
            state.TickFirstHit = state.LevelTick();
        }
        return Igi2FireResult.Nothing;
    }

    public Igi2FireResult Release(in Igi2FireRequest request)
    {
        // On release, the lock is cleared and the dot is turned off, undoing what Fire set.
        request.Weapon.LaserDesignator?.LoseLock();
        Igi2WeaponItem? current = request.Weapon.Inventory.Current;
        if (current is not null)
            current.IsLaserDotOn = false;
        return Igi2FireResult.Nothing;
    }
}

/// <summary>The laser designator's lock-on state its fire path writes and
/// the level console reads: the latched hit task, when the sight first
/// settled on it, and whether the lock fired.</summary>
public sealed class Igi2LaserDesignatorState
{
    public object? HitTask { get; set; }
    public int TickFirstHit { get; set; }
    public bool IsLockedOn { get; set; }

    public void LoseLock()
    {
        // IsLockedOn is kept here, and only Reset clears it.
        HitTask = null;
        TickFirstHit = 0;
    }

    public void Reset()
    {
        HitTask = null;
        TickFirstHit = 0;
        IsLockedOn = false;
    }

    /// <summary>Owner lookup by level id.</summary>
    public Func<int, object?> TaskById { get; set; } = _ => null;

    /// <summary>The tick the lock timer measures against.</summary>
    public Func<int> LevelTick { get; set; } = () => 0;
}

/// <summary>The medipack's handler: heal the carrier's human by a
/// per-round share of its maximum health — subtract
/// <c>FactorOfHumanMaxDamageToAddForEachRound * MaxDamage</c> from its
/// damage, clamped to zero and the maximum. The delay is the per-minute
/// interval at the 30 Hz tick (<c>60 / RPM * 30</c>, through the x87
/// chain); only a heal gets the kicks.</summary>
internal sealed class Igi2MedipackFire : IIgi2FireHandler
{
    internal const float Kick = 0.01f;
    internal const float KickDamping = 0.1f;

    public bool HasRelease => true;

    public Igi2FireResult Fire(in Igi2FireRequest request)
    {
        Igi2MedipackTask medipack = (Igi2MedipackTask)request.FireTypeParameters;
        int count = 0;
        if (request.Operator is Igi2Human human
            && human.Damage is { Damage: not 0f } damage)
        {
            // For example, with damage 80, factor 0.25 and MaxDamage 100, the result is 80 - 25 =
            // 55.
            float healed = ((X87Single)damage.Damage - (X87Single)medipack.FactorOfHumanMaxDamageToAddForEachRound
                * (X87Single)damage.MaxDamage).F;
            // The result is clamped to the range [0, MaxDamage]. A negative factor could otherwise
            // push it past the maximum.
            damage.Damage = healed >= 0f ? healed > damage.MaxDamage ? damage.MaxDamage : healed : 0f;
            count = 1;
        }

        // For example, an RPM of 60 gives 60 / 60 * 30 = 30 ticks. An RPM of zero divides by zero
        // before the integer conversion.
        int delay = X87Single.ToInt32((X87Single)60d / (X87Single)medipack.RoundsPerMinute * (X87Single)30d);

        return count > 0
            ? new Igi2FireResult(count, delay, KickDamping, 1f, Kick, Kick)
            : new Igi2FireResult(count, delay, 0f, 1f, 0f, 0f);
    }

    public Igi2FireResult Release(in Igi2FireRequest request) => Igi2FireResult.Nothing;
}

/// <summary>The laser dot's switch: firing does nothing, releasing flips
/// the current item's dot (<c>Igi2WeaponItem.IsLaserDotOn</c>).</summary>
internal sealed class Igi2LaserDotSwitchFire : IIgi2FireHandler
{
    public bool HasRelease => true;

    /// <summary>
    /// Fire does nothing, so holding the trigger has no effect and only release toggles the dot.
    /// </summary>
    public Igi2FireResult Fire(in Igi2FireRequest request) => Igi2FireResult.Nothing;

    public Igi2FireResult Release(in Igi2FireRequest request)
    {
        Igi2WeaponItem? current = request.Weapon.Inventory.Current;
        if (current is not null)
            current.IsLaserDotOn = !current.IsLaserDotOn;
        return Igi2FireResult.Nothing;
    }
}

/// <summary>A registry of notified objects, iterated front to back.</summary>
public sealed class Igi2NotifyList
{
    private readonly List<IIgi2Notified> _items = new();

    public IReadOnlyList<IIgi2Notified> Items => _items;

    /// <summary>
    /// Null entries are rejected, so iteration never meets a null.
    /// </summary>
    public void Add(IIgi2Notified item) => _items.Add(item ?? throw new ArgumentNullException(nameof(item)));

    /// <summary>
    /// The tail-swap erase: the last item takes the removed one's place.
    /// </summary>
    public void Remove(IIgi2Notified item)
    {
        // Only the first occurrence is removed, and duplicates added separately remain.
        int index = _items.IndexOf(item);
        if (index < 0)
            return;
        // Tail-swap removal runs in O(1) but changes the order: the former last item takes the
        // removed slot. Removing during a front-to-back iteration can therefore skip the
        // swapped-in item.
        int last = _items.Count - 1;
        _items[index] = _items[last];
        _items.RemoveAt(last);
    }
}
