using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// IGI 1's crosshair feedback: the crosshair kind each weapon draws, its cone angle,
/// whether an enemy stands on the aim ray, and the shots to show.
/// </summary>
public static class Igi1Crosshair
{
    /// <summary>The weapon lists the gun crosshair kinds are chosen by.</summary>
    private static readonly HashSet<string> SubmachineGuns = new(StringComparer.OrdinalIgnoreCase)
    {
        "WEAPON_ID_UZI", "WEAPON_ID_UZIX2", "WEAPON_ID_MP5", "WEAPON_ID_MP5SD", "WEAPON_ID_MAC10",
    };
    private static readonly HashSet<string> MachineGuns = new(StringComparer.OrdinalIgnoreCase)
    {
        "WEAPON_ID_MINIMI", "WEAPON_ID_M2HB",
    };
    private static readonly HashSet<string> Launchers = new(StringComparer.OrdinalIgnoreCase)
    {
        "WEAPON_ID_RPG18", "WEAPON_ID_RPG7", "WEAPON_ID_RPG_IR",
    };

    /// <summary>
    /// The kind the crosshair draws for <paramref name="weapon"/>: knives, shotguns,
    /// grenades and mines their own kinds; among guns, scoped ones the scope dot, then
    /// the launchers, the machine guns and the submachine guns their own kinds, the rest
    /// the plain cross; anything else draws nothing.
    /// </summary>
    public static CrosshairShape ShapeOf(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // Order matters for rifles: a scoped weapon draws the scope dot even if it is also listed
        // as a launcher or gun.
        return weapon.Category switch
        {
            WeaponCategory.Knife => CrosshairShape.Melee,
            WeaponCategory.Shotgun => CrosshairShape.Shotgun,
            WeaponCategory.Grenade => CrosshairShape.Grenade,
            WeaponCategory.ProximityMine => CrosshairShape.Grenade,
            WeaponCategory.Gun or WeaponCategory.Pistol when ScopedWeapons.IsScoped(weapon.ScriptId) => CrosshairShape.Sniper,
            WeaponCategory.Gun or WeaponCategory.Pistol when Launchers.Contains(weapon.ScriptId) => CrosshairShape.Launcher,
            WeaponCategory.Gun or WeaponCategory.Pistol when MachineGuns.Contains(weapon.ScriptId) => CrosshairShape.MachineGun,
            WeaponCategory.Gun or WeaponCategory.Pistol when SubmachineGuns.Contains(weapon.ScriptId) => CrosshairShape.Smg,
            WeaponCategory.Gun or WeaponCategory.Pistol => CrosshairShape.Rifle,
            _ => CrosshairShape.None,
        };
    }

    /// <summary>
    /// The feedback for <paramref name="player"/> this frame: the shape, the cone angle of
    /// the weapon in hand (zero for no crosshair, grenades and mines), whether an enemy is
    /// under the aim ray, and the shot sequence and shots.
    /// </summary>
    public static PlayerAimFeedback Feedback(PlayerCamera player, SoldierSimulation? soldiers)
    {
        ArgumentNullException.ThrowIfNull(player);
        PlayerWeapons? weapons = player.Weapons;
        // With no weapon in hand there is no shape, zero cone and no target test, but the player's
        // shots are still reported.
        if (weapons?.InHand is not { } hand)
            return PlayerAimFeedback.Of(CrosshairShape.None, 0f, false, 0L, player.Shots);
        CrosshairShape shape = ShapeOf(hand.Weapon);
        // Grenades and mines draw a crosshair but have no cone; the cone takes the current burst's
        // round count into account.
        float cone = shape is CrosshairShape.None or CrosshairShape.Grenade
            ? 0f
            : GunFiring.ConeAngle(hand.Weapon, hand.Gun.State.RoundsThisBurst);
        bool onTarget = false;
        if (soldiers is not null && shape != CrosshairShape.None
            && player.View is { } view)
        {
            Matrix3f orientation = view.EyeOrientation;
            // The second column of the eye orientation is used as the aim direction for the ray.
            onTarget = soldiers.EnemyUnderAim(view.Eye, new Vector3f(orientation.M12, orientation.M22, orientation.M32));
        }
        return PlayerAimFeedback.Of(shape, cone, onTarget, weapons.ShotSequence, player.Shots);
    }
}
