/*
 * Works out how explosions and direct hits damage destructible objects. ExplosionHit filters
 * targets by range, source, vehicle rules and an optional contact predicate, turns distance into a
 * dose with ContactDose, then calls ApplyDamage. Objects that explode on a countdown only
 * accumulate damage and arm a timer through ArmCountdown. The return value is the object only on
 * the call that destroys it, and null otherwise.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

internal static class DestructibleDamage
{
    internal static DestructibleObject? ExplosionHit(
        DestructibleObject item, DestructibleObject? source,
        Vector3d originUnits, float radiusUnits, float falloffUnits = 0f, float damageFactor = 1f,
        Func<DestructibleObject, bool>? canContact = null, int sourceWeaponId = 0)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Negative radius or falloff count as zero, so the reach is radius plus falloff; the
        // target's own contact radius is added in the range check.
        float maxDistance = MathF.Max(0f, radiusUnits) + MathF.Max(0f, falloffUnits);
        // Countdown objects skip the destroyed and range checks, but any dose past the falloff is
        // zero.
        if (item.ExplodesOnCountdown)
        {
            if (!ReferenceEquals(item, source) && (canContact?.Invoke(item) ?? true))
            {
                float distance = (float)(item.PositionUnits - originUnits).Length;
                ArmCountdown(item, ContactDose(distance, item.ExplosionContactRadiusUnits,
                    radiusUnits, falloffUnits, damageFactor), explosion: true);
            }
            return null;
        }
        if (item.IsDestroyed || ReferenceEquals(item, source) ||
            (item.PositionUnits - originUnits).Length > maxDistance + MathF.Max(0f, item.ExplosionContactRadiusUnits)) return null;
        // Vehicles only react to an explosion whose sourceWeaponId is 12 and only while not
        // already dying.
        if (item.Kind == DestructibleObjectKind.Vehicle && (item.IsDying || sourceWeaponId != 12))
            return null;
        if (canContact is not null && !canContact(item)) return null;
        float distanceUnits = (float)(item.PositionUnits - originUnits).Length;
        float damage = ContactDose(distanceUnits, item.ExplosionContactRadiusUnits,
            radiusUnits, falloffUnits, damageFactor);
        return ApplyDamage(item, damage, explosion: true);
    }

    /// <summary>
    /// Gap is the distance left after removing both radii. Example: distance 10, target radius 2,
    /// radius 5, falloff 6, factor 1 gives gap 3 and dose (6-3)*1/6 = 0.5. Overlap gives the full
    /// factor, and a gap of falloff or more gives 0.
    /// </summary>
    private static float ContactDose(float distance, float targetRadiusUnits,
        float radiusUnits, float falloffUnits, float damageFactor)
    {
        float gap = distance - MathF.Max(0f, targetRadiusUnits) - MathF.Max(0f, radiusUnits);
        return gap < 0f
            ? damageFactor > 0f ? damageFactor : 0f
            : falloffUnits > 0f && gap < falloffUnits && damageFactor > 0f
                ? (falloffUnits - gap) * damageFactor / falloffUnits
                : 0f;
    }

    internal static DestructibleObject? ApplyDamage(
        DestructibleObject item, float damage, bool explosion)
    {
        if (item.ExplodesOnCountdown)
        {
            ArmCountdown(item, damage, explosion);
            return null;
        }
        if (item.IsDestroyed || damage <= 0f) return null;
        // Vehicles are never destroyed here; an explosion only marks them dying.
        if (item.Kind == DestructibleObjectKind.Vehicle)
        {
            if (explosion) item.IsDying = true;
            return null;
        }
        item.ExplosionDamageAccumulated += damage;
        // A threshold of zero or below is treated as 1.
        float threshold = item.ExplosionDamageThreshold > 0f
            ? item.ExplosionDamageThreshold : 1f;
        // Glass breaks on any explosion with positive damage, whatever it has accumulated.
        bool destroyed = item.Kind == DestructibleObjectKind.Glass
            ? explosion || item.ExplosionDamageAccumulated >= threshold
            : item.ExplosionDamageAccumulated >= threshold;
        if (!destroyed) return null;
        item.IsDestroyed = true;
        return item;
    }

    private static void ArmCountdown(DestructibleObject item, float damage, bool explosion)
    {
        if (item.IsDestroyed) return;
        // The threshold is compared as stored, without the fallback to 1. Once the total reaches
        // it, every further call resets Countdown, even with zero damage, to the explosion delay
        // or to 0 for a non-explosion hit.
        X87 total = (X87)Math.Max(0f, damage) + (X87)item.ExplosionDamageAccumulated;
        item.ExplosionDamageAccumulated = total.F;
        if (total.Value >= item.ExplosionDamageThreshold)
            item.Countdown = explosion ? item.ExplosionDelayTicks : 0;
    }
}
