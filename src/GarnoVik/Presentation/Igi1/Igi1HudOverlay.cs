using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Hud;
using GarnoVik.Presentation.Hud.Remastered;
using GarnoVik.Presentation.Igi1.Hud;
using GarnoVik.Presentation.Igi1.World;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1;

/// <summary>
/// IGI-1's <see cref="IMissionHudOverlay"/> - the weapon status HUD, the retail
/// action / status messages, the player vitals, the remastered widget set and
/// interaction progress, and the full-screen damage-flash and flashbang washes.
/// </summary>
internal sealed class Igi1HudOverlay : IMissionHudOverlay, ITouchHudSource
{
  private readonly IGraphicsDevice _device;
  private readonly Igi1Gameplay _gameplay;

  /// <summary>
  /// One model instance is refilled each frame, so callers holding Model see the latest build, not
  /// a snapshot.
  /// </summary>
  private readonly HudModel _model = new();                 // reused each frame - no per-frame list churn
  private RemasteredHud? _remastered;                       // the remastered widget set - built lazily on the first draw
  /// <summary>
  /// Stays null until the remastered widget set has been drawn once; it is not cleared when the
  /// remastered HUD goes away.
  /// </summary>
  private IHudIconSource? _icons;                           // the hud the icons are published from (remastered only)

  /// <summary>Builds the overlay.</summary>
  public Igi1HudOverlay(IGraphicsDevice device, Igi1Gameplay gameplay)
  {
    _device = device;
    _gameplay = gameplay;
  }

  /// <inheritdoc />
  public HudTheme Theme => Igi1HudTheme.Theme;

  /// <inheritdoc />
  public IHudIconSource? Icons => _icons;

  /// <inheritdoc />
  public HudModel Model => _model;

  /// <inheritdoc />
  void IMissionHudOverlay.DrawWeaponHud(SpriteBatch batch, in MissionHudFrame frame) => DrawWeaponHud(batch, in frame);

  /// <inheritdoc />
  void IMissionHudOverlay.DrawRetailStatus(SpriteBatch batch, in MissionHudFrame frame) => DrawRetailStatus(batch, in frame);

  /// <inheritdoc />
  void IMissionHudOverlay.DrawWashes(SpriteBatch batch, in MissionHudFrame frame) => DrawWashes(batch, in frame);

  /// <inheritdoc />
  void IMissionHudOverlay.DrawRemasteredHud(SpriteBatch batch, in MissionHudFrame frame) => DrawRemasteredHud(batch, in frame);

  /// <summary>Draws the weapon status HUD - hidden under remastered tactical optics, which replace the whole firearm HUD.</summary>
  public void DrawWeaponHud(SpriteBatch batch, in MissionHudFrame frame)
  {
    ArgumentNullException.ThrowIfNull(batch);
    MissionWorld world = _gameplay.World;
    // Returns before any batch is begun when remastered optics take over the firearm HUD or the
    // first-person HUD is off.
    if (!RemasteredHudPresentation.UsesRetailWeaponHud(
          frame.RemasterHud, world.Player?.IsBinocularsOpen ?? false, frame.RemasteredOptics) ||
        !frame.ShowFirstPersonHud)
    {
      return;
    }

    if (world.Player?.Weapons is not { } weapons || frame.Hud is not { IsReady: true } hud)
    {
      return;
    }

    _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
    batch.Begin();
    if (world.Player.IsBinocularsOpen)
    {
      // the carried binoculars: the chronometer rows + range readout replace the first-person weapon art
      hud.DrawBinocularOverlay(batch, frame.Width, frame.Height,
        frame.BinocularTargets, world.Player.Yaw, frame.TickCount,
        frame.BinocularRangeMetres);
    }
    else if (world.Player.IsSniperScoped)
    {
      // a sniper weapon aimed with its own zoom scope: the scope reticle replaces the first-person weapon art
      hud.DrawSniperScope(batch, frame.Width, frame.Height);
    }
    else
    {
      CarriedWeapon? inHand = weapons.InHand;
      // Only the M16A2 shows a grenade count; it is 0 for other weapons, when no ammo types are
      // loaded or when the M203 ammo type is missing.
      int grenadesHeld = inHand is { Weapon.ScriptId: "WEAPON_ID_M16A2" } ? world.AmmoTypes?.Types.FirstOrDefault(ammo => ammo.ScriptId == "AMMO_ID_M203") is { } grenadeAmmo ? weapons.Ammunition.Count(grenadeAmmo.AmmoId) : 0 : 0;
      // With no weapon in hand the HUD is still drawn, with a null weapon and zero counts.
      hud.Draw(batch, inHand?.Weapon, inHand?.Gun.RoundsInClip ?? 0, inHand?.Gun.Reserve(weapons.Ammunition) ?? 0, inHand?.Gun.State.SecondSubCounter ?? 0, grenadesHeld, frame.Width, frame.Height, frame.UiScale);
    }
    batch.End();
  }

  /// <summary>Draws the classic status: the action sprite, the status messages, and the player vitals.</summary>
  public void DrawRetailStatus(SpriteBatch batch, in MissionHudFrame frame)
  {
    ArgumentNullException.ThrowIfNull(batch);
    MissionWorld world = _gameplay.World;
    // Each of the three blocks begins and ends its own batch, so any subset can be drawn without
    // leaving a batch open.
    if (!frame.RemasterHud && frame.ShowFirstPersonHud
        && world.Player?.ActionSprite is { } actionSprite
        && frame.Hud is { IsReady: true } hud)
    {
      _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
      batch.Begin();
      hud.DrawAction(batch, actionSprite, frame.Width, frame.Height, frame.UiScale);
      batch.End();
    }

    // the status messages, without the cutscene captions
    if (!frame.TacticalMessages && frame.ShowFirstPersonHud
        && world.Objectives is { } objectives
        && frame.Hud is { IsReady: true } statusHud)
    {
      _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
      batch.Begin();
      statusHud.DrawStatusMessages(batch, objectives.DisplayedMessages.Where(static message => !message.IsCutscene),
        frame.Width, frame.Height, frame.UiScale);
      batch.End();
    }

    if (!frame.RemasterHud && frame.ShowPlayerHud
        && world.Player is { } playerCamera
        && frame.Hud is { IsReady: true } playerHud)
    {
      _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
      batch.Begin();
      // The interface timer is null when there are no objectives.
      playerHud.DrawPlayerStatus(batch, world.PlayerHealth.RemainingFraction,
        playerCamera.InteractionProgress,
        world.Objectives?.InterfaceTimerRemainingTicks,
        frame.Width, frame.Height, frame.UiScale);
      batch.End();
    }
  }

  /// <summary>Draws the damage-flash and flashbang full-screen washes.</summary>
  public void DrawWashes(SpriteBatch batch, in MissionHudFrame frame)
  {
    ArgumentNullException.ThrowIfNull(batch);
    MissionWorld world = _gameplay.World;

    // the damage wash: the four window corners fade from red at their own strengths to clear
    float flashStrength = Math.Clamp(HudCVars.DamageFlash.Value, 0f, 1f);
    // Alpha is the corner strength scaled by the setting, e.g. 0.8 × 0.5 × 255 gives 102; the
    // result is clamped to a byte.
    Bgra32 Red(float alpha) =>
      new((byte)0, (byte)0, (byte)255, (byte)Math.Clamp((int)(alpha * flashStrength * 255f), 0, 255));
    if (world.DamageFlash.IsActive && flashStrength > 0)
    {
      float width = frame.Width;
      float height = frame.Height;
      _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
      batch.Begin();
      // Corners are given clockwise from top-left with matching UVs, and the GPU interpolates each
      // corner's alpha across the screen.
      batch.DrawQuad(TextureHandle.None,
        new Vertex2D(0, 0, 0, 0, Red(world.DamageFlash.TopLeft)),
        new Vertex2D(width, 0, 1, 0, Red(world.DamageFlash.TopRight)),
        new Vertex2D(width, height, 1, 1, Red(world.DamageFlash.BottomRight)),
        new Vertex2D(0, height, 0, 1, Red(world.DamageFlash.BottomLeft)),
        BlendMode.Additive);
      batch.End();
    }

    // the flashbang wash: the whole screen whitens by the flash strength
    if (world.FlashbangFlash.IsActive)
    {
      // Strengths above 1 saturate to full white; negative strengths clamp to alpha 0.
      byte alpha = (byte)Math.Clamp((int)(Math.Min(world.FlashbangFlash.Strength, 1f) * 255f), 0, 255);
      Bgra32 white = new(255, 255, 255, alpha);
      _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
      batch.Begin();
      batch.DrawQuad(TextureHandle.None,
        new Vertex2D(0, 0, 0, 0, white),
        new Vertex2D(frame.Width, 0, 1, 0, white),
        new Vertex2D(frame.Width, frame.Height, 1, 1, white),
        new Vertex2D(0, frame.Height, 0, 1, white),
        BlendMode.Additive);
      batch.End();
    }
  }

  /// <summary>Draws the remastered HUD - the interaction progress, the sniper scope, and the remastered widget set.</summary>
  public void DrawRemasteredHud(SpriteBatch batch, in MissionHudFrame frame)
  {
    ArgumentNullException.ThrowIfNull(batch);
    MissionWorld world = _gameplay.World;

    // Progress is skipped while a world interaction prompt shows, since that prompt stands in for
    // it.
    if (frame.RemasterHud && !frame.WorldInteractionPrompt && world.Player?.InteractionProgress is { } fillProgress)
    {
      if (frame.RemasteredHud is { IsReady: true } remasteredHud)
      {
        _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
        batch.Begin();
        remasteredHud.DrawInteractionProgress(batch, fillProgress, frame.Width, frame.Height);
        batch.End();
      }
    }

    if (frame.RemasterHud && frame.ShowFirstPersonHud && world.Player is { IsSniperScoped: true }
        && frame.Hud is { IsReady: true } scopeHud)
    {
      _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
      batch.Begin();
      scopeHud.DrawSniperScope(batch, frame.Width, frame.Height);
      batch.End();
    }

    // the remastered widget set, built from the mission each frame
    if (frame.RemasterHud && frame.ShowFirstPersonHud && world.Player is { IsBinocularsOpen: false } cameraHud
        && frame.Hud is IHudIconSource icons)
    {
      // The widget set is created and loaded on the first qualifying frame and reused; while it is
      // not ready, nothing is drawn and Icons is not published.
      if ((_remastered ??= CreateRemastered()).IsReady)
      {
        _icons = icons;  // published through Icons
        // Rebuilds the shared model before the draw, so the widgets read this frame's world.
        Igi1HudTheme.Build(world, frame.WorldInteractionPrompt, StatusScreenRenderer.IconFor, _model, frame.TacticalMessages);
        _device.Set2DProjection(frame.SafeWidth, frame.SafeHeight);
        batch.Begin();
        // the world → screen-px projector off the eye (framebuffer pixels). Null without the
        // player camera's HumanView.
        HudProjector? projector = cameraHud.View is { } hudView
          ? HudProjector.FromYawPitch(cameraHud.Body.Eye, cameraHud.Yaw, cameraHud.Pitch, hudView.TanX, frame.Width, frame.Height)
          : null;
        _remastered.Draw(batch, _model, Igi1HudTheme.Theme, icons,
          HudFrame.FromSettings(frame.Width, frame.Height, frame.UiScale, frame.TickCount / 30f, 8f) with { Projector = projector });
        batch.End();
      }
    }
  }

  /// <summary>Builds and loads the remastered HUD's widget set.</summary>
  private RemasteredHud CreateRemastered()
  {
    RemasteredHud remastered = new(_device, NullLogger.Instance);
    remastered.Load();
    return remastered;
  }
}
