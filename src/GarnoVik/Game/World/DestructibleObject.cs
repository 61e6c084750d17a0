using System;
using System.Collections.Generic;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.World;

/// <summary>Accumulates blast damage and resolves the damage-to-zero destruction transition.</summary>
internal static class DestructibleDamage
{
    /// <summary>
    /// Damage dealt by an explosion's blast to <paramref name="item"/>: a countdown item arms
    /// with the contact dose; other items within reach take the dose, a vehicle only from
    /// weapon 12 while not yet dying. <paramref name="canContact"/> vetoes contact that is blocked.
    /// </summary>
    internal static DestructibleObject? ExplosionHit(
        DestructibleObject item,
        DestructibleObject? source,
        Vector3d originUnits,
        float radiusUnits,
        float falloffUnits = 0f,
        float damageFactor = 1f,
        Func<DestructibleObject, bool>? canContact = null,
        int sourceWeaponId = 0)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Negative radius or falloff counts as zero, so reach is never negative. For example,
        // radius 3 and falloff -2 give reach 3.
        float reach = Math.Max(0f, radiusUnits) + Math.Max(0f, falloffUnits);
        if (item.ExplodesOnCountdown)
        {
            // A countdown item takes the dose at any distance; reach is not checked here, so
            // outside the falloff zone ContactDose returns 0 and the item only re-checks its
            // threshold.
            if (!ReferenceEquals(item, source) && (canContact is null || canContact(item)))
            {
                // The distance is measured between positions. ContactDose subtracts both radii
                // from it, so the gap is measured between surfaces.
                float distance = (float)(item.PositionUnits - originUnits).Length;
                ArmCountdown(item, ContactDose(distance, item.ExplosionContactRadiusUnits, radiusUnits, falloffUnits, damageFactor), explosion: true);
            }

            return null;
        }

        // The cheap state and distance checks run before the canContact callback, so the callback
        // only sees items actually within reach.
        if (item.IsDestroyed
            || ReferenceEquals(item, source)
            || (item.PositionUnits - originUnits).Length
                > reach + Math.Max(0f, item.ExplosionContactRadiusUnits))
        {
            return null;
        }

        // A vehicle reacts only to weapon 12, and only while it is not already dying.
        if (item.Kind == DestructibleObjectKind.Vehicle && (item.IsDying || sourceWeaponId != 12))
        {
            return null;
        }

        // The veto runs last, after the vehicle check, so a blocked vehicle is never passed to
        // canContact unless weapon 12 applies.
        if (canContact is not null && !canContact(item))
        {
            return null;
        }

        float dose = ContactDose(
            (float)(item.PositionUnits - originUnits).Length,
            item.ExplosionContactRadiusUnits,
            radiusUnits,
            falloffUnits,
            damageFactor);
        return ApplyDamage(item, dose, explosion: true);
    }

    private static float ContactDose(float distance, float targetRadiusUnits, float radiusUnits, float falloffUnits, float damageFactor)
    {
        // Example: distance 10, target radius 1, blast radius 4 give a gap of 5. With falloff 10
        // and factor 2, the dose is (10-5)*2/10 = 1.
        float gap = distance - Math.Max(0f, targetRadiusUnits) - Math.Max(0f, radiusUnits);
        if (gap < 0f)
        {
            // Any overlap gives the full factor, whatever the depth.
            return damageFactor > 0f ? damageFactor : 0f;
        }

        // The negated comparison makes a NaN gap fall to the dose branch rather than to zero. A
        // gap at or beyond the falloff gives 0.
        return falloffUnits > 0f && !(gap >= falloffUnits) && damageFactor > 0f
            ? (falloffUnits - gap) * damageFactor / falloffUnits
            : 0f;
    }

    /// <summary>
    /// Applies damage to a destructible: a countdown item arms once accumulated damage reaches
    /// its threshold; a vehicle starts dying on an explosion; glass is destroyed by any explosion,
    /// other items once accumulated damage reaches their threshold. Returns the item when it was
    /// destroyed, otherwise null.
    /// </summary>
    internal static DestructibleObject? ApplyDamage(DestructibleObject item, float damage, bool explosion)
    {
        if (item.ExplodesOnCountdown)
        {
            ArmCountdown(item, damage, explosion);
            return null;
        }

        // The negated test also rejects a NaN damage. Zero or negative damage never changes state.
        if (item.IsDestroyed || !(damage > 0f))
        {
            return null;
        }

        if (item.Kind == DestructibleObjectKind.Vehicle)
        {
            if (explosion)
            {
                // A vehicle never accumulates damage or returns as destroyed here; non-explosion
                // damage is ignored outright.
                item.IsDying = true;
            }

            return null;
        }

        item.ExplosionDamageAccumulated += damage;
        // A threshold of zero or less is treated as 1 so that the accumulation test stays
        // meaningful.
        float threshold = item.ExplosionDamageThreshold > 0f ? item.ExplosionDamageThreshold : 1f;
        // Glass is destroyed by any positive explosion dose even below threshold, but its damage
        // is still added first.
        if (!(item.Kind == DestructibleObjectKind.Glass && explosion)
            && !(item.ExplosionDamageAccumulated >= threshold))
        {
            return null;
        }

        item.IsDestroyed = true;
        return item;
    }

    private static void ArmCountdown(DestructibleObject item, float damage, bool explosion)
    {
        if (item.IsDestroyed)
        {
            return;
        }

        // The sum is formed at X87 precision and stored back rounded to float in F, while the
        // threshold test uses the wider Value. A sum just under the threshold in float can
        // therefore still arm the item.
        X87 accumulated = (X87)Math.Max(0f, damage) + (X87)item.ExplosionDamageAccumulated;
        item.ExplosionDamageAccumulated = accumulated.F;
        float threshold = item.ExplosionDamageThreshold > 0f ? item.ExplosionDamageThreshold : 1f;
        // This re-arms on every hit once at threshold, resetting Countdown each time;
        // non-explosion damage sets it to 0 for immediate detonation.
        if (accumulated.Value >= threshold)
        {
            item.Countdown = explosion ? item.ExplosionDelayTicks : 0;
        }
    }
}

/// <summary>
/// A static destructible level object declared by a task; <see cref="PositionUnits"/> is in
/// level units. Tracks the blast parameters, accumulated damage and destruction state.
/// </summary>
public sealed class DestructibleObject
{
    /// <summary>Destroyed-form model name; empty unless set.</summary>
    public string DestroyedModelName { get; internal set; } = string.Empty;

    /// <summary>Accumulated blast damage at which the item is destroyed; <c>1f</c> unless set.</summary>
    public float ExplosionDamageThreshold { get; internal set; } = 1f;

    /// <summary>Explosion sound name; empty unless set.</summary>
    public string ExplosionSound { get; internal set; } = string.Empty;

    /// <summary>Explosion expression name; empty unless set.</summary>
    public string ExplosionExpression { get; internal set; } = string.Empty;

    /// <summary>
    /// Remaining delay ticks before an armed countdown object detonates: set to
    /// <see cref="ExplosionDelayTicks"/> when a blast arms it, or to zero for non-explosion damage;
    /// <c>-1</c> while unarmed.
    /// </summary>
    internal int Countdown { get; set; } = -1;

    /// <summary>Rotation such that a model-local vector <c>v</c> maps to <c>Orientation * v</c> in level space.</summary>
    public Matrix3f Orientation { get; internal set; } = Matrix3f.Identity;

    /// <summary>Resolved explosion-point indices; empty when none were given.</summary>
    public IReadOnlyList<int> ExplosionPoints { get; internal set; } = Array.Empty<int>();

    /// <summary>Ticks before an exploded item is destroyed and removed, or <c>-1</c> when none is pending.</summary>
    public int DestructionTicks { get; internal set; } = -1;

    internal DestructibleObject(
        DestructibleObjectKind kind,
        GameTask owner,
        WorldPlacement placement,
        string typeName,
        Vector3d positionUnits)
    {
        Kind = kind;
        Owner = owner;
        Placement = placement;
        TypeName = typeName;
        PositionUnits = positionUnits;
        // Blast-test radius: the model's native marker bound, or 1 when there is no model.
        ExplosionContactRadiusUnits = placement?.Model?.NativeMarkerBound ?? 1f;
    }

    /// <summary>Behaviour variant of the item.</summary>
    public DestructibleObjectKind Kind { get; }

    /// <summary>Task whose execution declared the item.</summary>
    public GameTask Owner { get; }

    /// <summary>Placement that resolved the item's position.</summary>
    public WorldPlacement Placement { get; }

    /// <summary>Declared model name, for diagnostics.</summary>
    public string TypeName { get; }

    /// <summary>Position in level units.</summary>
    public Vector3d PositionUnits { get; internal set; }

    /// <summary>Blast-test radius in level units.</summary>
    public float ExplosionContactRadiusUnits { get; }

    /// <summary>Blast reach of the item's own explosion in level units.</summary>
    public float ExplosionRadiusUnits { get; internal set; }

    /// <summary>Damage falloff of the item's own explosion in level units beyond the reach.</summary>
    public float ExplosionFalloffUnits { get; internal set; }

    /// <summary>Damage factor of the item's own explosion.</summary>
    public float ExplosionDamageFactor { get; internal set; }

    /// <summary>Blast damage accumulated against this item.</summary>
    public float ExplosionDamageAccumulated { get; internal set; }

    /// <summary>Fireball size of the item's own explosion.</summary>
    public float ExplosionFireballs { get; internal set; }

    /// <summary>Fragment count of the item's own explosion.</summary>
    public int ExplosionFragments { get; internal set; }

    /// <summary>Whether the item's own explosion produces smoke.</summary>
    public bool HasExplosionSmoke { get; internal set; }

    /// <summary>Ticks from a blast arming this item until it detonates.</summary>
    public int ExplosionDelayTicks { get; internal set; }

    /// <summary>Whether this item has been destroyed.</summary>
    public bool IsDestroyed { get; internal set; }

    /// <summary>Whether a destroyed item keeps drawing its pre-destruction model.</summary>
    public bool KeepsModelWhenDestroyed { get; internal set; }

    /// <summary>Whether this item arms a countdown when damaged instead of being destroyed directly.</summary>
    public bool ExplodesOnCountdown { get; internal set; }

    /// <summary>Whether the item's blast is due to go off.</summary>
    internal bool BlastDue { get; set; }

    /// <summary>Whether this item was the last one of its kind to be destroyed.</summary>
    public bool IsLastDestroyed { get; internal set; }

    /// <summary>Whether a vehicle has been hit by an explosion and is dying; further blasts ignore it.</summary>
    public bool IsDying { get; internal set; }

    /// <summary>Ticks of the item's pending explosion still to run; 0 when none pending.</summary>
    internal int PendingExplosionTicks { get; set; }

    /// <summary>Whether the item's pending explosion has started.</summary>
    internal bool ExplosionStarted { get; set; }

    /// <summary>Whether the item's pending explosion has finished.</summary>
    internal bool ExplosionReady { get; set; }
}
