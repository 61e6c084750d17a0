/*
 * Applies explosion and direct damage to destructible objects and returns an object only when that
 * call destroyed it. ExplosionHit filters targets by distance, kind and an optional contact test,
 * works out a dose with ContactDose, and passes it to ApplyDamage. Objects that explode on a
 * countdown go through ArmCountdown instead, which adds to their damage total and sets the
 * countdown; that path always returns null.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Retail c_TaskHumanHealth target test of c_TaskDestructible::Explode.</summary>
internal static class DestructibleDamage
{
    internal static DestructibleObject? ExplosionHit(
        DestructibleObject item, DestructibleObject source, Vector3d originUnits,
        float radiusUnits, float falloffUnits = 0f, float damageFactor = 1f,
        Func<DestructibleObject, bool>? canContact = null, int sourceWeaponId = 0)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Negative values count as 0; with radius 100, falloff 50 and a target contact radius of
        // 20, any item farther than 170 units away is skipped.
        var ignition = Math.Max(0, radiusUnits) + Math.Max(0, falloffUnits);
        if (item.ExplodesOnCountdown)
        {
            // No range check happens here: beyond reach the dose is 0, yet ArmCountdown still
            // compares the stored total with the threshold.
            if (!ReferenceEquals(item, source)
                && (canContact is null || canContact(item)))
                ArmCountdown(item, ContactDose(
                    (float)(item.PositionUnits - originUnits).Length,
                    item.ExplosionContactRadiusUnits, radiusUnits, falloffUnits, damageFactor),
                    explosion: true);
            // pEngine::m_Destructibles retains an active timed mine between detonation frames.
            // Its countdown owns whether the item later destructs.
            return null;
        }
        // A vehicle is reached only while it is not dying and sourceWeaponId is 12.
        if (item.IsDestroyed || ReferenceEquals(item, source)
            || (item.PositionUnits - originUnits).Length > ignition
            + Math.Max(0, item.ExplosionContactRadiusUnits)
            || item.Kind == DestructibleObjectKind.Vehicle
            && (item.IsDying || sourceWeaponId != 12)
            || canContact is not null && !canContact(item)) return null;
        var damage = ContactDose((float)(item.PositionUnits - originUnits).Length,
            item.ExplosionContactRadiusUnits, radiusUnits, falloffUnits, damageFactor);
        return ApplyDamage(item, damage, explosion: true);
    }

    static float ContactDose(
        float distance, float targetRadiusUnits, float radiusUnits,
        float falloffUnits, float damageFactor)
    {
        // Worked example: distance 150, target radius 20 and radius 100 give 30 units past
        // contact; with falloff 50 and factor 1, the dose is (50-30)/50 = 0.4. Inside contact, the
        // full factor applies.
        var beyondIgnition = distance - Math.Max(0, targetRadiusUnits)
            - Math.Max(0, radiusUnits);
        if (beyondIgnition < 0f) return damageFactor > 0f ? damageFactor : 0f;
        return falloffUnits > 0f && beyondIgnition < falloffUnits && damageFactor > 0f
            ? (falloffUnits - beyondIgnition) * damageFactor / falloffUnits : 0f;
    }

    internal static DestructibleObject? ApplyDamage(
        DestructibleObject item, float damage, bool explosion)
    {
        if (item.ExplodesOnCountdown)
        {
            ArmCountdown(item, damage, explosion);
            return null;
        }
        // Writing the test as !(damage > 0) also rejects NaN.
        if (item.IsDestroyed || !(damage > 0)) return null;
        if (item.Kind == DestructibleObjectKind.Vehicle)
        {
            // Retail m_Hit remains zero and this class leaves DoThing at once; only the
            // subclass's death/view state is notified. MAKE restores that same zero hit state.
            if (explosion) item.IsDying = true;
            return null;
        }
        item.ExplosionDamageAccumulated += damage;
        // A threshold of zero or less falls back to 1.
        var limit = item.ExplosionDamageThreshold > 0 ? item.ExplosionDamageThreshold : 1;
        // Glass breaks on any positive explosion dose, whatever its threshold.
        if (item.Kind == DestructibleObjectKind.Glass && explosion
            || item.ExplosionDamageAccumulated >= limit)
        {
            item.IsDestroyed = true;
            return item;
        }
        return null;
    }

    static void ArmCountdown(DestructibleObject item, float damage, bool explosion)
    {
        if (item.IsDestroyed) return;
        // Negative damage is clamped to 0; explosions set Countdown to ExplosionDelayTicks and
        // direct damage sets it to 0, so a later call made while the total is over the threshold
        // sets the countdown again.
        var total = (X87)Math.Max(0, damage) + (X87)item.ExplosionDamageAccumulated;
        item.ExplosionDamageAccumulated = total.F;
        if (total.Value >= item.ExplosionDamageThreshold)
            item.Countdown = explosion ? item.ExplosionDelayTicks : 0;
    }
}
