/*
 * Decides which combat overlays are drawn and turns already-measured values into labels, columns
 * and colours, keeping no state between calls. Most members are pure functions of their arguments.
 * UsesRemasteredTitleOptics is the exception: it reads the tactical-computer setting and the font
 * library's availability each time it is accessed.
 */
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.UI.Widgets;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Pure policy and formatting for the remastered combat overlays. The drawing
/// layer supplies already measured health and ammunition values; these methods
/// contain no game mutation.
/// </summary>
public static class RemasteredHudPresentation
{
    /// <summary>
    /// Returns the setting unchanged.
    /// </summary>
    public static bool UsesRemasteredHud(bool remasteredHudEnabled) => remasteredHudEnabled;

    public static bool UsesRemasteredOptics(
        bool tacticalComputerEnabled,
        bool opticsRendererReady) =>
        tacticalComputerEnabled && opticsRendererReady;

    /// <summary>
    /// This is evaluated fresh on each access rather than cached.
    /// </summary>
    public static bool UsesRemasteredTitleOptics =>
        UsesRemasteredOptics(
            FentaTec.Rendering.HudCVars.TacticalComputer.Value,
            Text.UiFontLibrary.TypographyAvailable);

    /// <summary>
    /// Optical sighting owns the frame whenever the binoculars are raised.
    /// The old scope and retail numeric weapon row stay reachable as
    /// <c>igi_hud_remastered false</c> and are never drawn beneath the optics.
    /// </summary>
    public static bool UsesRetailWeaponHud(
        bool remasteredHudEnabled,
        bool binocularsOpen,
        bool remasteredOpticsEnabled) =>
        binocularsOpen ? !remasteredOpticsEnabled : !remasteredHudEnabled;

    /// <summary>
    /// Tactical messages need both the remastered HUD and their own setting to be on.
    /// </summary>
    public static bool UsesTacticalMessages(
        bool remasteredHudEnabled,
        bool tacticalMessagesEnabled) =>
        remasteredHudEnabled && tacticalMessagesEnabled;

    /// <summary>
    /// A scoped sniper view hides the crosshair before the weapon is checked; a null weapon or any
    /// other sight type also hides it.
    /// </summary>
    public static bool ShowsCrosshair(WeaponType? weapon, bool sniperScoped)
    {
        if (sniperScoped)
            return false;
        return weapon is not null && weapon.SightDisplay == SightDisplayType.Crosshair;
    }

    /// <summary>
    /// The C# % operator keeps the sign, so adding 360 and taking % again maps the result into [0,
    /// 360); −π/2 gives −90, then 270.
    /// </summary>
    public static float HeadingDegrees(float yawRadians) =>
        ((yawRadians * (180f / MathF.PI)) % 360f + 360f) % 360f;

    /// <summary>
    /// A null list yields null, and zero, negative, NaN and infinite distances are skipped; [0,
    /// 120, 45] gives 45, and a list with no valid entry gives null.
    /// </summary>
    public static float? NearestContactRange(IReadOnlyList<EnemyOverlayBox>? targets)
    {
        if (targets is null)
            return null;

        float? nearest = null;
        foreach (EnemyOverlayBox target in targets)
        {
            if (target.DistanceMetres <= 0f || !float.IsFinite(target.DistanceMetres))
                continue;
            nearest = nearest is null
                ? target.DistanceMetres
                : MathF.Min(nearest.Value, target.DistanceMetres);
        }
        return nearest;
    }

    public static Bgra32 HealthColour(float fraction)
    {
        float clamped = Math.Clamp(fraction, 0f, 1f);
        // Above 0.55 the colour is Success and above 0.28 Accent, so exactly 0.55 is Accent; NaN
        // survives the clamp, fails both tests and gets Danger.
        return clamped > 0.55f
            ? UiPalette.Success
            : clamped > 0.28f ? UiPalette.Accent : UiPalette.Danger;
    }

    public static FentaTec.Game.World.MissionObjective? PrimaryObjective(
        IEnumerable<FentaTec.Game.World.MissionObjective> objectives)
    {
        ArgumentNullException.ThrowIfNull(objectives);
        // The first Incomplete objective in enumeration order is returned; with none,
        // FirstOrDefault's default comes back.
        return objectives.FirstOrDefault(
            objective => objective.State == FentaTec.Game.World.MissionObjectiveState.Incomplete);
    }

    /// <summary>
    /// Matching is exact and case-sensitive: null gives an empty string, and any unlisted name
    /// gives "INTERACT".
    /// </summary>
    public static string InteractionLabel(string? actionSprite) => actionSprite switch
    {
        "a_door.spr" => "OPEN DOOR",
        "action_picklock.spr" => "PICK LOCK",
        "a_ladder.spr" => "CLIMB",
        "a_wire.spr" => "USE ZIPLINE",
        "a_fence.spr" => "CLIMB FENCE",
        "action_pressbutton.spr" => "USE SWITCH",
        "action_comput.spr" => "USE COMPUTER",
        "action_searchcab.spr" => "SEARCH",
        "a_gun.spr" or "stationary.spr" => "USE GUN",
        "a_vehicle.spr" => "DRIVE",
        "weapon.spr" => "PICK UP WEAPON",
        "note.spr" => "READ NOTE",
        "anya.spr" => "TALK",
        _ => actionSprite is null ? string.Empty : "INTERACT"
    };

    /// <summary>
    /// Every state not listed yields an empty string, so nothing is shown for it.
    /// </summary>
    public static string WeaponStateLabel(HumanWeaponState state) => state switch
    {
        HumanWeaponState.Reloading => "RELOADING",
        HumanWeaponState.ChangingWeapon => "SWITCHING",
        HumanWeaponState.DryFire => "EMPTY",
        _ => string.Empty
    };

    public static (string Clip, string Reserve) AmmoColumns(
        WeaponType weapon,
        int roundsInClip,
        int reserve)
    {
        // A rifle with 7 in the clip and 45 in reserve gives ("07", "045"); with a clip of −2 it
        // gives ("--", "045"). The formats set only a minimum digit count, so a clip of 150 prints
        // as "150".
        ArgumentNullException.ThrowIfNull(weapon);
        // Weapons without an ammunition display show no columns; medical items
        // still show their reserve count.
        if (weapon.AmmoDisplay == AmmoDisplayType.None
            && weapon.Category != WeaponCategory.Medipack)
            return ("--", "--");
        // A clip of -2 is the no-ammo sentinel and renders as dashes, as does
        // the clip column of a medical item.
        return (weapon.Category != WeaponCategory.Medipack && roundsInClip != -2
                ? roundsInClip.ToString("00", CultureInfo.InvariantCulture)
                : "--",
            reserve.ToString("000", CultureInfo.InvariantCulture));
    }

    public static string WeaponClass(WeaponType weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        // Any category not listed falls back to "WEAPON".
        return weapon.Category switch
        {
            WeaponCategory.Pistol => "SIDEARM",
            WeaponCategory.Gun => "RIFLE",
            WeaponCategory.Shotgun => "SHOTGUN",
            WeaponCategory.Grenade => "GRENADE",
            WeaponCategory.Knife => "MELEE",
            WeaponCategory.Binocular => "OPTICS",
            WeaponCategory.Medipack => "MEDICAL",
            WeaponCategory.ProximityMine => "MINE",
            _ => "WEAPON"
        };
    }
}
