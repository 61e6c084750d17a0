/*
 * Draws the mission's 2D cockpit layers from the gameplay world: the weapon readout and hit
 * markers, the action sprite and status messages, the player status panel, the damage and
 * flashbang washes, and the remastered HUD. Each draw method reads the frame flags and returns
 * early when its layer is off or its HUD source is not ready. Otherwise it sets a 2D projection
 * over the safe area and wraps its drawing in its own batch Begin/End. The remastered HUD is
 * created and loaded on first use and shared by the hit markers and the full remastered overlay,
 * which also fills the shared model and records the icon source exposed by Model and Icons.
 */
using System;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Igi1.Hud;
using FentaTec.Presentation.Igi1.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>The cockpit overlay: the retail HUD and its remastered replacement.</summary>
internal sealed class Igi1HudOverlay(IGraphicsDevice device, Igi1Gameplay gameplay) : IMissionHudOverlay, ITouchHudSource
{
    private readonly IGraphicsDevice _device = device;
    private readonly Igi1Gameplay _gameplay = gameplay;
    private readonly HudModel _model = new();
    /// <summary>
    /// Stays null until DrawWeaponHud or DrawRemasteredHud first needs it, then is reused by both.
    /// </summary>
    private RemasteredHud? _remastered;
    /// <summary>
    /// Null until a remastered draw reaches a ready HUD; after that it holds the icon source last
    /// passed to the remastered overlay.
    /// </summary>
    private IHudIconSource? _icons;

    /// <inheritdoc />
    public HudTheme Theme => Igi1HudTheme.Theme;

    /// <inheritdoc />
    public IHudIconSource? Icons => _icons;

    /// <inheritdoc />
    public HudModel Model => _model;

    /// <inheritdoc />
    public void DrawWeaponHud(SpriteBatch batch, in MissionHudFrame frame)
    {
        ArgumentNullException.ThrowIfNull(batch);

        MissionWorld world = _gameplay.World;

        // The weapon readout needs four things: the retail weapon HUD must apply under the current
        // remaster, binocular and optics settings, the first-person HUD must be shown, the player
        // must have weapons, and the retail HUD must be ready.
        if (!RemasteredHudPresentation.UsesRetailWeaponHud(frame.RemasterHud, world.Player?.IsBinocularsOpen == true, frame.RemasteredOptics) || !frame.ShowFirstPersonHud || world.Player?.Weapons is not { } weapons || frame.Hud is not { IsReady: true } hud)
        {
            return;
        }

        _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
        batch.Begin();
        Igi1HudSections.Weapon(batch, hud, world.Player!, weapons, world.AmmoTypes, frame.Width, frame.Height, frame.RetailUiScale, frame.TickCount, frame.BinocularTargets, frame.BinocularRangeMetres);

        // Retail IGI-1 keeps `h_hit.xpr` permanent as the 12-sector ring.
        if (world.Player.IsBinocularsOpen || world.Player.IsSniperScoped || !HudCVars.ShowsHitMarkers)
        {
            // The batch was opened above, so it must be closed before this early return.
            batch.End();

            return;
        }

        // If the lazily created HUD is not ready yet, hit marks are skipped but the batch is still
        // ended below; the tick count is divided by 30, so 90 ticks give 3.0.
        if ((_remastered ??= CreateRemastered()).IsReady)
        {
            _remastered.DrawHitMarks(batch, Igi1Crosshair.Feedback(world.Player, world.Soldiers), Igi1HudTheme.Theme, HudFrame.FromSettings(frame.Width, frame.Height, frame.UiScale, frame.TickCount / 30f, 0));
        }

        batch.End();
    }

    /// <inheritdoc />
    public void DrawRetailStatus(SpriteBatch batch, in MissionHudFrame frame)
    {
        ArgumentNullException.ThrowIfNull(batch);

        MissionWorld world = _gameplay.World;

        // The action sprite belongs to the retail HUD only, so remaster mode hides it.
        if (!frame.RemasterHud && frame.ShowFirstPersonHud && frame.Hud is { IsReady: true } hud && world.Player?.ActionSprite is { } action)
        {
            _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
            batch.Begin();
            hud.DrawAction(batch, action, frame.Width, frame.Height, frame.RetailUiScale);
            batch.End();
        }

        // Status messages appear in both HUD modes whenever tactical messages are off, with
        // cutscene messages filtered out.
        if (!frame.TacticalMessages && frame.ShowFirstPersonHud && world.Objectives is { } objectives && frame.Hud is { IsReady: true } statusHud)
        {
            _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
            batch.Begin();
            statusHud.DrawStatusMessages(batch, objectives.DisplayedMessages.Where(message => !message.IsCutscene), frame.Width, frame.Height, frame.RetailUiScale);
            batch.End();
        }

        // The status panel is retail-only and also needs the player HUD toggle.
        if (frame.RemasterHud || !frame.ShowPlayerHud || world.Player is not { } cockpit || frame.Hud is not { IsReady: true } playerHud)
        {
            return;
        }

        _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
        batch.Begin();
        Igi1HudSections.Status(batch, playerHud, cockpit, world.PlayerLife.Health.RemainingFraction, world.Objectives?.InterfaceTimerRemainingTicks, frame.Width, frame.Height, frame.RetailUiScale);
        batch.End();
    }

    /// <inheritdoc />
    public void DrawWashes(SpriteBatch batch, in MissionHudFrame frame)
    {
        ArgumentNullException.ThrowIfNull(batch);
        MissionWorld world = _gameplay.World;

        // Clamping maps a setting of 1.5 to 1 and -0.2 to 0; zero turns off the damage flash but
        // not the flashbang flash.
        float damageFlashEnabled = Math.Clamp(HudCVars.DamageFlash.Value, 0, 1);

        if ((!world.PlayerLife.DamageFlash.IsActive || damageFlashEnabled <= 0) && !world.PlayerLife.FlashbangFlash.IsActive)
        {
            return;
        }

        _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
        batch.Begin();
        Igi1HudSections.Washes(batch, world.PlayerLife, frame.Width, frame.Height, damageFlashEnabled);
        batch.End();
    }

    /// <inheritdoc />
    public void DrawRemasteredHud(SpriteBatch batch, in MissionHudFrame frame)
    {
        ArgumentNullException.ThrowIfNull(batch);

        MissionWorld world = _gameplay.World;

        // The remastered HUD draws interaction progress only when the world is not showing its own
        // interaction prompt.
        if (frame.RemasterHud && !frame.WorldInteractionPrompt)
        {
            if (world.Player?.InteractionProgress is { } interactionProgress && frame.RemasteredHud is { IsReady: true } interactionHud)
            {
                _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
                batch.Begin();
                interactionHud.DrawInteractionProgress(batch, interactionProgress, frame.Width, frame.Height);
                batch.End();
            }
        }

        if (frame.RemasterHud && frame.ShowFirstPersonHud && world.Player?.IsSniperScoped == true && frame.Hud is { IsReady: true } scopeHud)
        {
            _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
            batch.Begin();
            scopeHud.DrawSniperScope(batch, frame.Width, frame.Height);
            batch.End();
        }


        // The full overlay needs remaster mode, the first-person HUD, a player with closed
        // binoculars, and a frame HUD that is also an icon source.
        if (!frame.RemasterHud || !frame.ShowFirstPersonHud || world.Player is not { IsBinocularsOpen: false } cockpit || frame.Hud is not IHudIconSource icons)
        {
            return;
        }

        if ((_remastered ??= CreateRemastered()).IsReady)
        {
            _icons = icons;
            Igi1HudTheme.Build(world, frame.WorldInteractionPrompt, StatusScreenRenderer.IconFor, _model, frame.TacticalMessages);
            _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
            batch.Begin();
            // The projector needs the player's view for its lens tangent; without a view, null is
            // passed.
            HudProjector? projector = cockpit.View is { } view ? HudProjector.FromYawPitch(cockpit.Body.Eye, cockpit.Yaw, cockpit.Pitch, WidescreenLens.HorizontalTangent(view.TanX, frame.Width, frame.Height), frame.Width, frame.Height) : null;
            _remastered.Draw(batch, _model, Igi1HudTheme.Theme, icons, HudFrame.FromSettings(frame.Width, frame.Height, frame.UiScale, frame.TickCount / 30f, 8f) with { Projector = projector });
            batch.End();
        }
    }

    private RemasteredHud CreateRemastered()
    {
        // The HUD loads at once, and callers check IsReady before drawing with it.
        RemasteredHud hud = new(_device, NullLogger.Instance);
        hud.Load();

        return hud;
    }
}
