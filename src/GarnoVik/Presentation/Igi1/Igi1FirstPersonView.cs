using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1;

/// <summary>
/// IGI-1's <see cref="IMissionFirstPersonView"/>: the view model - the first-person arms
/// plus the bone-posed held weapon - and the binocular raycast that tells how far the
/// sights point.  The presenters run under <see cref="ViewModelDepth"/> and the
/// first-person geometry state.
/// </summary>
internal sealed class Igi1FirstPersonView : IMissionFirstPersonView
{
  private const int HeldWeaponBone = 3;

  private readonly IGraphicsDevice _device;
  private readonly Igi1Gameplay _gameplay;
  private readonly IGarnoVikLogger _logger;

  public Igi1FirstPersonView(IGraphicsDevice device, Igi1Gameplay gameplay, IGarnoVikLogger logger)
  {
    _device = device;
    _gameplay = gameplay;
    _logger = logger;
  }

  /// <inheritdoc />
  FirstPersonResult IMissionFirstPersonView.Draw(in Camera3D eye, in FirstPersonFrame frame) => Draw(in eye, in frame);

  /// <summary>Draws the first-person view model.</summary>
  public FirstPersonResult Draw(in Camera3D eye, in FirstPersonFrame frame)
  {
    MissionWorld world = _gameplay.World;
    bool binoculars = world.Player?.IsBinocularsOpen ?? false;
    bool scoped = world.Player?.IsSniperScoped ?? false;
    float? overlayDistance = null;
    // The range ray is cast only while the binoculars are open; with no world solids the reading
    // stays null and no range is shown.
    if (binoculars && world.Solids is { } solidsForTrace)
    {
      Vector3d eyeDirection = eye.Orientation.Transform(new Vector3d(0, 0, 1)); // unit world-space ray forward
      // The ray works in world units scaled by 4096 from the eye position, so 1.0 eye unit becomes
      // 4096 trace units.
      Vector3d rayEye = new(eye.Position.X * 4096d,
                            eye.Position.Y * 4096d,
                            eye.Position.Z * 4096d);
      // The far end lies 1000 eye units ahead: 4096000 trace units is 1000 × 4096.
      Vector3d rayEnd = new(rayEye.X + (eyeDirection.X * 4096000d),
                            rayEye.Y + (eyeDirection.Y * 4096000d),
                            rayEye.Z + (eyeDirection.Z * 4096000d));
      // With terrain loaded, the nearer of a solid hit and a terrain hit wins; without it only
      // solids are traced.
      WorldTraceCast cast = frame.Terrain is { } overlayTerrain
        ? WorldTrace.Nearest(solidsForTrace.Tracer(), TerrainRayTrace.Caster(overlayTerrain))
        : solidsForTrace.Tracer();
      WorldTraceRequest request = new(rayEye, rayEnd, WorldTraceMask.ObjectsStaticOnly);
      // A non-finite distance is treated as no hit, so the reading stays null rather than becoming
      // infinity or NaN.
      if (cast(in request, out WorldTraceHit overlayHit) && double.IsFinite(overlayHit.Distance))
      {
        // Scales back to eye units, e.g. a hit 204800 trace units away reads 50.
        overlayDistance = (float)(overlayHit.Distance / 4096d);
      }
    }

    bool viewModelDrawn = false;
    // The arms and weapon are hidden while looking through binoculars or a scope, and when the
    // player has no posed HumanView.
    if (frame.ShowViewModel
        && world.Player is { View: HumanView view }
        && view.IsPosed
        && !binoculars
        && !scoped)
    {
      if (world.Player.PoseChanged)
      {
        // a fresh pose: drop the previous pose's arms clips so the blend starts
        // from the new standing frames
        frame.Arms?.Invalidate();
        // Acknowledging clears PoseChanged, so the arms clips are invalidated only once per new
        // pose.
        world.Player.AcknowledgePose();
      }

      Matrix4f viewModelProjection = ViewModelProjection.Create(frame.ViewModelTanX, frame.FarPlane);
      // the arm rig: the stance tick pair blended to the game-logic fraction, which also
      // drives the clip poses and carries the weapon
      Vector3d? armsLocalOrigin = null;
      Matrix3f? armsLocalRotation = null;
      BoneAttachment? armsWeapon = world.Player.HeldWeapon;
      BoneAttachment? armsWeaponSecondary = world.Player.HeldWeaponSecondary;
      BoneAttachment? armsWeaponTertiary = world.Player.HeldWeaponTertiary;
      float armsBlend = 0;
      // Without a smoothed tick pair the rig falls back to the unblended held attachments, with a
      // null origin and rotation and a blend of 0.
      if (frame.Smooth && world.Player.HasViewTickPair)
      {
        (Vector3d Origin, Matrix3f Rotation, BoneAttachment? Primary, BoneAttachment? Secondary, BoneAttachment? Tertiary) rig =
          world.Player.SmoothedRig(frame.TickBlend);
        armsLocalOrigin = rig.Origin;
        armsLocalRotation = rig.Rotation;
        // A null attachment from the smoothed rig keeps the unblended one, so a weapon never
        // vanishes for lack of a blended pose.
        armsWeapon = rig.Primary ?? armsWeapon;
        armsWeaponSecondary = rig.Secondary ?? armsWeaponSecondary;
        armsWeaponTertiary = rig.Tertiary ?? armsWeaponTertiary;
        // The blend weights the earlier tick: a TickBlend of 0.25 gives 0.75.
        armsBlend = 1f - frame.TickBlend;
      }
      // Everything up to SetFirstPersonGeometry(false) is drawn in the view-model depth and
      // geometry state; any early exit added here would leave that state on.
      ViewModelDepth.Begin(_device);
      _device.SetFirstPersonGeometry(true);
      if (frame.Arms is { } armPresenter) armPresenter.Sun = frame.Sun;
      if (frame.Held is { } weaponPresenter) weaponPresenter.Sun = frame.Sun;
      frame.Arms?.Draw(view, in eye, in viewModelProjection, armsLocalOrigin, armsBlend, armsLocalRotation);
      // swap the presenter to the held weapon's mesh when the held weapon changed
      if (frame.LoadedForWeapon is { } loadedMission && frame.Held is { } heldPresenter)
      {
        // The mesh is swapped before the weapon draw, so a changed weapon appears on the same
        // frame it loads.
        FollowHeldWeapon(heldPresenter, loadedMission);
      }

      // and keep the equipped weapon in the view - unless the weapon layer is hidden
      if (!(world.Player.Weapons?.HideFirstPersonWeapon ?? false) && armsWeapon is { } viewWeapon
          && frame.Held is { IsReady: true } heldWeapon)
      {
        // An M203 launch on this tick does not count as firing the held weapon.
        heldWeapon.Draw(viewWeapon, in eye, in viewModelProjection,
          firing: world.Player.FiredThisTick && !world.Player.M203LaunchedThisTick,
          shot: world.Player.ShotSequence,
          parts: WeaponDrawParts.Default,
          buttstockWeapon: armsWeaponSecondary,
          supportHandWeapon: armsWeaponTertiary);
      }
      _device.SetFirstPersonGeometry(false);

      viewModelDrawn = true;
    }

    return new FirstPersonResult(viewModelDrawn, overlayDistance);
  }

  /// <summary>Loads the held weapon's gun model into the presenter once the player's weapon changed.</summary>
  public void FollowHeldWeapon(IHeldWeaponPresenter held, LoadedMission loadedMission)
  {
    ArgumentNullException.ThrowIfNull(held);
    ArgumentNullException.ThrowIfNull(loadedMission);
    PlayerCamera? player = _gameplay.World.Player;
    // WeaponChanged is acknowledged only when a player exists; with no player the change stays
    // pending.
    if (player is null || !player.WeaponChanged)
    {
      return;
    }

    // The change is acknowledged before the type is checked, so a null weapon type consumes the
    // change and nothing is reloaded until the next change.
    player.AcknowledgeWeaponChange();
    WeaponType? weapon = player.HeldWeaponType;
    if (weapon is null)
    {
      return;
    }

    if (held.Load(loadedMission, weapon.GunModel))
    {
      _logger.Information("Weapon", $"Holding {weapon.ScriptId} ('{weapon.GunModel}') on view bone {HeldWeaponBone}.");
    }
  }
}
