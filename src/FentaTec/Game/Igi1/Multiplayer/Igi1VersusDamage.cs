using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Multiplayer;

// Weapon-specific versus damage. The server hurts across players by the ratio of the weapon's
// damage to what this game's own branch was doing — the original table, and meta.qvm's
// PLAYER_VERSUS_WEAPON_DAMAGE_RATIO* constants beside it. Keyed by weapon definition.
public static class Igi1VersusDamage
{
    /// <summary>
    /// Lookup ignores case, so "weapon_id_ak47" finds the same ratio; a weapon missing here falls
    /// back to the caller's own figure in Of.
    /// </summary>
    private static readonly Dictionary<string, float> ByWeapon = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WEAPON_ID_AK47"]       = 0.43f,
        ["WEAPON_ID_M16A2"]      = 0.38f,
        ["WEAPON_ID_MINIMI"]     = 0.40f,
        ["WEAPON_ID_MP5SD"]      = 0.29f,
        ["WEAPON_ID_UZI"]        = 0.25f,
        ["WEAPON_ID_UZIX2"]      = 0.25f,
        ["WEAPON_ID_GLOCK"]      = 0.29f,
        ["WEAPON_ID_COLT"]       = 0.75f,
        ["WEAPON_ID_DESERTEAGLE"] = 0.70f,
        ["WEAPON_ID_DRAGUNOV"]   = 0.80f,
        ["WEAPON_ID_SPAS12"]     = 0.70f,
        ["WEAPON_ID_JACKHAMMER"] = 0.40f,
        ["WEAPON_ID_M2HB"]       = 1.50f,
        ["WEAPON_ID_KNIFE"]      = 0.65f,
    };

    // the ratio a weapon earns in network play; absent keeps the branch's own figure
    public static float Of(string? weapon, float own) =>
        weapon is not null && ByWeapon.TryGetValue(weapon, out var ratio) ? ratio : own;

    // meta.qvm's G_PlayerApplyShotDamage fells anyone knifed from behind once the cosine between
    // their facing and the blow reaches 0.5, whatever damage the blow would have done.
    public const double BackstabCosine = 0.5;

    public static bool IsBackstab(WeaponCategory category, Vector3d toward, float yaw)
    {
        // Only knives backstab; every other category keeps its ordinary damage.
        if (category != WeaponCategory.Knife) return false;
        // Only the horizontal part of the direction counts, so a blow from straight above or below
        // (planar 0) is never a backstab and the division below never sees zero.
        var planar = Math.Sqrt(toward.X * toward.X + toward.Y * toward.Y);
        // The dot of the unit planar direction with the facing (sin yaw, cos yaw) is the cosine
        // between them; 0.5 means within 60 degrees either side, e.g. toward (1,0) with yaw pi/2
        // gives 1.
        return planar > 0
            && (toward.X * Math.Sin(yaw) + toward.Y * Math.Cos(yaw)) / planar >= BackstabCosine;
    }
}
