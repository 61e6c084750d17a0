/*
 * Builds the fixed look of the Project I.G.I. HUD and fills a HudModel from game state each time
 * it is called. The theme is authored at 640x480 and uses a green phosphor palette, scanline and
 * glow effect settings, and anchors for five HUD elements. The mission overload collects the
 * player, health fraction, soldiers, objectives and, only if asked, messages, then calls the main
 * Build. The main Build resets the model first, chooses which HUD parts show, and then writes
 * health, heading, threat ticks, the held weapon, the weapon wheel, the action prompt and one
 * objective.
 */
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.Hud;

public static class Igi1HudTheme
{
    /// <summary>
    /// Shared by the palette's first colour, the palette function that returns it for any input,
    /// and the top band of Health.
    /// </summary>
    static readonly Bgra32 Phosphor = Bgra32.FromRgb(78, 255, 120);

    /// <summary>
    /// Health goes into the palette as a function, so the palette uses the same colour bands as the
    /// Health method below.
    /// </summary>
    public static HudTheme Theme { get; } = new(
        Name: "Project I.G.I.",
        AuthoredWidth: 640,
        AuthoredHeight: 480,
        new HudPalette(
            Phosphor,
            Bgra32.FromRgba(26, 120, 52, 210),
            Bgra32.FromRgb(205, 255, 214),
            Bgra32.FromRgb(255, 182, 64),
            Bgra32.FromRgb(255, 62, 48),
            Bgra32.FromRgba(4, 30, 12, 70),
            Health,
            _ => Phosphor),
        new HudMotifs(HudCorner.Cut, 8, 1, 8, false, false),
        new HudFxSettings
        {
            Intensity = 1,
            Curvature = 0.01F,
            FringePixels = 1.2F,
            ScanlineDensity = 480,
            ScanlineStrength = 0.22F,
            Glow = 0.85F,
            DamageColour = (1.0F, 0.1F, 0.05F),
        },
        new Dictionary<HudElement, HudAnchor>
        {
            [HudElement.Vitals] = new(HudEdgeX.Left, 10, HudEdgeY.Bottom, 10),
            [HudElement.Visibility] = new(HudEdgeX.Right, 10, HudEdgeY.Bottom, 10),
            [HudElement.Weapon] = new(HudEdgeX.Centre, 0, HudEdgeY.Bottom, 72),
            [HudElement.Ammo] = new(HudEdgeX.Centre, 0, HudEdgeY.Bottom, 92),
            [HudElement.Inventory] = new(HudEdgeX.Centre, 0, HudEdgeY.Top, 36),
        });

    public static Bgra32 Health(float health)
    {
        // Clamping comes first, so -0.3 is treated as 0 (red) and 1.7 as 1 (Phosphor); a NaN fails
        // both comparisons and gives red.
        var clamped = Math.Clamp(health, 0, 1);
        // The comparisons are strict: 0.6 is Phosphor, 0.5 is amber, 0.3 is amber, and 0.25 is
        // red.
        return clamped > 0.5F ? Phosphor
            : clamped > 0.25F ? Bgra32.FromRgba(255, 182, 64, 255)
            : Bgra32.FromRgba(255, 62, 48, 255);
    }

    // How far above a threat's feet its marker sits, in world units.
    public const double OverHead = 8806.4;

    public static void Build(
        FentaTec.Game.Igi1.World.MissionWorld mission,
        bool worldPrompt,
        Func<WeaponType, string> iconFor,
        HudModel model,
        bool messages = false)
    {
        // Objectives may be null, and then null is passed on for both objectives and messages;
        // messages are also passed as null whenever the messages flag is false.
        ArgumentNullException.ThrowIfNull(mission);
        Build(mission.Player, mission.PlayerLife.Health.RemainingFraction, mission.Soldiers,
            messages ? mission.Objectives?.DisplayedMessages : null, mission.Objectives?.Objectives,
            worldPrompt, iconFor, model);
    }

    public static void Build(
        FentaTec.Game.Igi1.Player.PlayerCamera player,
        float health,
        FentaTec.Game.Igi1.Ai.SoldierSimulation? soldiers,
        IEnumerable<FentaTec.Game.World.StatusMessageDisplay>? messages,
        IReadOnlyList<FentaTec.Game.World.MissionObjective>? objectives,
        bool worldPrompt,
        Func<WeaponType, string> iconFor,
        HudModel model)
    {
        ArgumentNullException.ThrowIfNull(iconFor);
        ArgumentNullException.ThrowIfNull(model);
        // Reset runs before anything else, so nothing from an earlier frame carries over, even
        // when the player is null.
        model.Reset();
        // The Messages part is set only when AddMissionMessages returns true for a non-null
        // sequence.
        var messageParts = messages is not null && model.AddMissionMessages(messages) ? HudParts.Messages : HudParts.None;
        // With no player, only the messages part (or nothing) shows, and no other field is
        // written.
        if (player is null)
        {
            model.Show = messageParts;
            return;
        }

        model.Show = HudParts.Status | HudParts.Compass | HudParts.Weapon
            | HudParts.Crosshair | messageParts;
        model.Health = health;
        model.HeadingRadians = player.Yaw;
        model.PitchRadians = player.Pitch;

        // Enemies tick. The bearing is the sight line's, so the tick turns as the
        // player looks and the question is always "which way from here".
        if (soldiers is not null)
        {
            // The sine and cosine of yaw turn the world X/Y offset into the player's frame: upX
            // runs along the sight line and upY across it. At yaw 0, a threat at +Y gives Atan2(0,
            // dy) = 0 (straight ahead), and one at +X gives π/2. Height is left out of the
            // bearing.
            var forward = MathF.Sin(player.Yaw);
            var right = MathF.Cos(player.Yaw);
            model.AlertStatus = soldiers.AlertStatus();
            foreach (var (position, straightness) in soldiers.ScopeGlints())
            {
                model.AddGlint(position, straightness);
            }

            foreach (var (position, cosine) in soldiers.Threats())
            {
                var dx = position.X - player.Body.Position.X;
                var dy = position.Y - player.Body.Position.Y;
                var upX = (float)(dx * forward + dy * right);
                var upY = (float)(dx * right - dy * forward);
                model.AddThreat(new HudThreat(MathF.Atan2(upY, upX), cosine, position + new Vector3d(0, 0, OverHead)));
            }
        }

        // The aim feedback is computed even when soldiers is null; null is passed straight
        // through.
        model.Aim = FentaTec.Game.Igi1.Player.Igi1Crosshair.Feedback(player, soldiers);

        var weapons = player.Weapons;
        if (weapons?.InHand is { } held)
        {
            var weapon = held.Weapon;
            // Binoculars always count as showing ammo but are never flat, so they get a reserve
            // readout with no clip. A clip count of -2 also turns off the clip readout.
            var counted = weapon.AmmoDisplay != AmmoDisplayType.None || weapon.Category == WeaponCategory.Binocular;
            var flat = counted && weapon.Category != WeaponCategory.Binocular && held.Gun.RoundsInClip != -2;
            // Reloading and switching take priority; Empty appears only for a flat weapon whose
            // clip is at 0.
            var gauge = weapons.State switch
            {
                HumanWeaponState.Reloading => HudWeaponState.Reloading,
                HumanWeaponState.ChangingWeapon => HudWeaponState.Switching,
                _ => flat && held.Gun.RoundsInClip == 0 ? HudWeaponState.Empty : HudWeaponState.Ready,
            };
            // When the weapon is not flat, the clip count is null, the capacity is 0 and the gauge
            // is None. The reserve is shown whenever the weapon is counted.
            model.Weapon = new HudWeaponView(
                weapon.ScriptId,
                weapon.DisplayName,
                string.Empty,
                new HudIcon(iconFor(weapon)),
                flat ? held.Gun.RoundsInClip : null,
                flat ? weapon.RoundsPerClip : 0,
                counted ? held.Gun.Reserve(weapons.Ammunition) : null,
                null,
                flat ? HudGauge.Clip : HudGauge.None,
                gauge);
        }

        BuildWheel(player, iconFor, model);

        // When worldPrompt is true, both the action entry and the progress stay as Reset left
        // them.
        if (!worldPrompt)
        {
            var prompt = player.ActionSprite;
            // A null or empty sprite adds no action. Otherwise the sprite string is used as both
            // the icon and the label.
            if (prompt is { Length: > 0 })
            {
                model.AddAction(new HudActionView(new HudIcon(prompt), HudIcon.None, HudIcon.None, prompt));
            }

            model.Progress = player.InteractionProgress;
        }

        // This runs after the Show mask is built, so a sniper scope removes only the crosshair
        // bit.
        if (player.IsSniperScoped)
        {
            model.Show &= ~HudParts.Crosshair;
        }

        if (objectives is not null)
        {
            foreach (var objective in objectives)
            {
                // Only the first incomplete objective that has a position is shown; the break
                // skips any later ones.
                if (objective.State == FentaTec.Game.World.MissionObjectiveState.Incomplete && objective.Position is { } target)
                {
                    model.Objective = objective.Text;
                    model.ObjectivePosition = target;
                    var offset = target - player.Body.Position;
                    // The straight-line distance is divided by 4096, so an offset of (8192, 0, 0)
                    // reads as 2 metres.
                    model.ObjectiveDistanceMetres =
                        (float)(Math.Sqrt((offset.X * offset.X) + (offset.Y * offset.Y) + (offset.Z * offset.Z)) / 4096.0);
                    break;
                }
            }
        }
    }

    static void BuildWheel(FentaTec.Game.Igi1.Player.PlayerCamera player, Func<WeaponType, string> iconFor, HudModel model)
    {
        // A missing wheel or a closed one (openness 0 or less) leaves the wheel exactly as Reset
        // left it.
        if (player.Wheel is not { } wheel || wheel.Openness <= 0)
        {
            return;
        }

        if (player.Weapons is not { } weapons)
        {
            return;
        }

        // The wheel state is copied in before any entries are added.
        model.Wheel.From(wheel);

        // Each sector follows the id its wheel choice carries; a choice whose
        // weapon is not carried gets a blank entry.
        var (ids, _) = player.WheelChoices();
        foreach (var id in ids)
        {
            CarriedWeapon? stand = null;
            foreach (var carried in weapons.Carried)
            {
                if (string.Equals(carried.Weapon.WeaponId.ToString(System.Globalization.CultureInfo.InvariantCulture), id, StringComparison.Ordinal))
                {
                    stand = carried;
                    break;
                }
            }

            if (stand is not { } stood)
            {
                // A blank entry is added for a missing weapon, so the number of entries and their
                // order still match the ids.
                model.Wheel.Add(new HudWheelEntry(HudIcon.None, string.Empty, string.Empty));
                continue;
            }

            var choice = stood.Weapon;
            var counted = choice.AmmoDisplay != AmmoDisplayType.None || choice.Category == WeaponCategory.Binocular;
            var flat = counted && choice.Category != WeaponCategory.Binocular && stood.Gun.RoundsInClip != -2;
            var sheets = stood.Gun.Reserve(weapons.Ammunition);
            // The ammo text is empty when the weapon is not counted, shows only the reserve when
            // it is not flat, and is "clip/reserve" otherwise; for example, 12 in the clip and 60
            // in reserve gives "12/60".
            var readout = !counted ? string.Empty
                : !flat ? sheets.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{stood.Gun.RoundsInClip}/{sheets}");
            model.Wheel.Add(new HudWheelEntry(new HudIcon(iconFor(choice)), choice.DisplayName, readout));
        }
    }
}
