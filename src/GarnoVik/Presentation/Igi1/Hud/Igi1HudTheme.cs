/*
 * Supplies the Project I.G.I. HUD theme and fills a caller-owned HudModel from a MissionWorld. The
 * static Theme bundles a palette, motifs, screen-effect settings and per-element anchors on a
 * 640×480 layout, and Health picks the status colour from the health fraction. Build resets the
 * model and then copies in the player's status, enemy alert state, glints and threats, the held
 * weapon, the weapon wheel through BuildWheel, the action prompt and the first active objective
 * that has a position. Anything written to the model before Build is cleared by its Reset call.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Hud.Remastered;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1.Hud;

/// <summary>Project I.G.I. HUD mapping. Engine code owns the state boundary; this owns the IGI motifs and palette.</summary>
public static class Igi1HudTheme
{
    /// <summary>
    /// The same green serves as the primary colour, as the health colour above one half, and as the
    /// result of the trailing colour callback, which ignores its argument.
    /// </summary>
    private static readonly Bgra32 Phosphor = Bgra32.FromRgba(78, 255, 120);
    public static HudTheme Theme { get; } = new("Project I.G.I.", 640, 480,
        new HudPalette(Phosphor, Bgra32.FromRgba(26, 120, 52, 210), Bgra32.FromRgba(205, 255, 214), Bgra32.FromRgba(255, 182, 64), Bgra32.FromRgba(255, 62, 48), Bgra32.FromRgba(4, 30, 12, 70), Health, static _ => Phosphor),
        new HudMotifs(HudCorner.NW, 8, 1f, 8, false, false), new HudFxSettings { Intensity = 1f, Curvature = .01f, FringePixels = 1.2f, ScanlineDensity = 480, ScanlineStrength = .22f, Glow = .85f, DamageColour = (1, .1f, .05f) },
        new Dictionary<HudElement, HudAnchor> {
            [HudElement.Health] = new(HudEdgeX.Left, 10, HudEdgeY.Bottom, 10), [HudElement.Indicators] = new(HudEdgeX.Right, 10, HudEdgeY.Bottom, 10),
            [HudElement.Weapon] = new(HudEdgeX.Center, 0, HudEdgeY.Bottom, 72), [HudElement.Wheel] = new(HudEdgeX.Center, 0, HudEdgeY.Bottom, 92),
            [HudElement.Radar] = new(HudEdgeX.Center, 0, HudEdgeY.Top, 36)
        });
    /// <summary>
    /// Added to each threat's Z so that the position handed to HudThreat sits this far above the
    /// threat itself.
    /// </summary>
    public const double OverHead = 8806.4;

    public static Bgra32 Health(float health)
    {
        // The fraction is clamped first, and both thresholds are strict. For example, 0.6 gives
        // green, 0.3 gives amber, and exactly 0.25 or 0 gives red.
        float value = Math.Clamp(health, 0, 1);
        return value > .5f ? Phosphor : value > .25f ? Bgra32.FromRgba(255, 182, 64) : Bgra32.FromRgba(255, 62, 48);
    }

    public static void Build(MissionWorld mission, bool worldPrompt, Func<WeaponType, string> iconFor, HudModel model, bool messages = false)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(iconFor);
        ArgumentNullException.ThrowIfNull(model);
        // Reset must run before anything is added, or entries from the previous frame would build
        // up in the model.
        model.Reset();
        // The message overlay is requested only when the caller asks for messages, objectives
        // exist, and AddMissionMessages reports that it added something.
        HudParts additions = messages && mission.Objectives is { } objectives && model.AddMissionMessages(objectives.DisplayedMessages)
            ? HudParts.OverlayMessage
            : HudParts.None;
        PlayerCamera? player = mission.Player;
        // With no player, only the message overlay (if any) is shown and every player field stays
        // at its reset value.
        if (player is null) { model.Show = additions; return; }
        model.Show = HudParts.PlayerStatus | HudParts.Indicators | HudParts.WeaponPanel | HudParts.Crosshair | additions;
        model.Health = mission.PlayerHealth.RemainingFraction;
        model.HeadingRadians = player.Yaw;
        model.PitchRadians = player.Pitch;
        if (mission.Soldiers is { } soldiers)
        {
            // Threat offsets are rotated by the player's yaw in the XY plane only, and Z is
            // ignored. For example, at yaw 0 a threat at dx=10, dy=0 gives right=0 and ahead=10,
            // so its bearing is Atan2(10, 0) = π/2.
            float sin = MathF.Sin(player.Yaw), cos = MathF.Cos(player.Yaw);
            model.AlertStatus = soldiers.AlertStatus();
            foreach ((Core.Numerics.Vector3d point, float alpha) in soldiers.ScopeGlints()) model.AddGlint(point, alpha);
            foreach ((Core.Numerics.Vector3d position, float range) in soldiers.Threats())
            {
                double dx = position.X - player.Body.Position.X, dy = position.Y - player.Body.Position.Y;
                float right = (float)(dx * sin + dy * cos), ahead = (float)(dx * cos - dy * sin);
                model.AddThreat(new HudThreat(MathF.Atan2(ahead, right), range, position + new Core.Numerics.Vector3d(0, 0, OverHead)));
            }
        }
        model.Aim = Igi1Crosshair.Feedback(player, mission.Soldiers);
        if (player.Weapons is { } weapons && weapons.InHand is { } held)
        {
            WeaponType weapon = held.Weapon;
            // Explosives always show a count. Only non-explosive weapons whose clip count is not
            // -2 get a magazine, and this gives the clip/capacity fields and the ammo gauge.
            bool ammo = weapon.AmmoDisplay != AmmoDisplayType.None || weapon.Category == WeaponCategory.Explosive;
            bool magazine = ammo && weapon.Category != WeaponCategory.Explosive && held.Gun.RoundsInClip != -2;
            // Reloading and aiming take priority over an empty magazine, so an aimed gun with 0
            // rounds still reports Aiming.
            HudWeaponState state = weapons.State switch
            {
                HumanWeaponState.Reloading => HudWeaponState.Reloading,
                HumanWeaponState.Aiming => HudWeaponState.Aiming,
                _ when magazine && held.Gun.RoundsInClip == 0 => HudWeaponState.Empty,
                _ => HudWeaponState.Ready
            };
            model.Weapon = new HudWeaponView(weapon.ScriptId, weapon.DisplayName, string.Empty, new HudIcon(iconFor(weapon)),
                magazine ? held.Gun.RoundsInClip : null, magazine ? weapon.RoundsPerClip : 0,
                ammo ? held.Gun.Reserve(weapons.Ammunition) : null, null,
                magazine ? HudGauge.Ammo : HudGauge.None, state);
        }
        BuildWheel(player, iconFor, model);
        // When the caller passes worldPrompt, the action icon and interaction progress keep their
        // reset values.
        if (!worldPrompt)
        {
            if (player.ActionSprite is { Length: > 0 } key) model.AddAction(new HudActionView(new HudIcon(key), HudIcon.None, HudIcon.None, key));
            model.Progress = player.InteractionProgress;
        }
        // Runs after Show has been assigned, so a sniper scope removes the crosshair even though
        // it was added above.
        if (player.IsSniperScoped) model.Show &= ~HudParts.Crosshair;
        // Only the first active objective that has a position is used, and the loop breaks after
        // it.
        if (mission.Objectives?.Objectives is { } objectivesList)
            foreach (MissionObjective objective in objectivesList)
                if (objective.State == MissionObjectiveState.Active && objective.Position is { } position)
                {
                    model.Objective = objective.Text;
                    model.ObjectivePosition = position;
                    Core.Numerics.Vector3d delta = position - player.Body.Position;
                    // The 3D distance is divided by 4096 to give metres. For example, an objective
                    // 8192 units away reads as 2 metres.
                    model.ObjectiveDistanceMetres = (float)(Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y + delta.Z * delta.Z) / 4096.0);
                    break;
                }
    }

    static void BuildWheel(PlayerCamera player, Func<WeaponType, string> iconFor, HudModel model)
    {
        // Nothing is added while the wheel is closed (Openness 0 or below) or the player has no
        // weapon inventory.
        if (player.Wheel is not { Openness: > 0 } wheel || player.Weapons is not { } weapons) return;
        model.Wheel.From(wheel);
        foreach (string choice in player.WheelChoices().Wheel)
        {
            CarriedWeapon? held = null;
            // A choice is matched to a carried weapon by the ordinal comparison of its
            // invariant-formatted WeaponId. If no weapon matches, a blank entry is added so the
            // remaining choices keep their slot positions.
            foreach (CarriedWeapon carried in weapons.Carried)
                if (string.Equals(carried.Weapon.WeaponId.ToString(System.Globalization.CultureInfo.InvariantCulture), choice, StringComparison.Ordinal))
                { held = carried; break; }
            if (held is not { } carriedWeapon) { _ = model.Wheel.Add(new HudWheelEntry(HudIcon.None, string.Empty, string.Empty)); continue; }
            WeaponType weapon = carriedWeapon.Weapon;
            bool ammo = weapon.AmmoDisplay != AmmoDisplayType.None || weapon.Category == WeaponCategory.Explosive;
            bool magazine = ammo && weapon.Category != WeaponCategory.Explosive && carriedWeapon.Gun.RoundsInClip != -2;
            int reserve = carriedWeapon.Gun.Reserve(weapons.Ammunition);
            // The label is "clip/reserve", such as "12/48", for magazine weapons. It is the
            // reserve alone for explosives and for clip count -2, and it is empty when the weapon
            // has no ammo display.
            string label = ammo
                ? magazine ? $"{carriedWeapon.Gun.RoundsInClip}/{reserve}" : reserve.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            _ = model.Wheel.Add(new HudWheelEntry(new HudIcon(iconFor(weapon)), weapon.DisplayName, label));
        }
    }
}
