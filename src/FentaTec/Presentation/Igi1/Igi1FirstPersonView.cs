using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>The IGI-1 adapter: its own rig, its own arms and weapon subjects, its own bomb graphics.</summary>
/// <param name="player">The rig, lazily - the view is built before the mission has one.</param>
/// <param name="solids">The rig's collision index for the binocular trace.</param>
internal sealed class Igi1FirstPersonView(
    IGraphicsDevice device,
    Func<PlayerCamera?> player,
    Func<ObjectCollisionIndex?> solids,
    IFentaTecLogger logger) : IMissionFirstPersonView
{
    private readonly IGraphicsDevice _device = device;
    private readonly IFentaTecLogger _logger = logger;
    private BombRenderer? _charges;

    public FirstPersonResult Draw(in Camera3D eye, in FirstPersonFrame frame)
    {
        // Every input is read once per frame, up front.
        Rig rig = new(player(), solids());

        // Measured before the pass clears depth - the ray comes from the eye, never from the screen centre.
        bool binoculars = rig.Player?.IsBinocularsOpen == true;
        // Scoped or binocular views skip the view model entirely, but the range is still measured
        // so the binocular HUD can show it.
        bool scoped = rig.Player?.IsSniperScoped == true;
        float? binocularRange = null;
        if (binoculars && rig.Solids is { } index)
        {
            // The eye looks down +Z, so rotating the unit Z vector gives the world-space gaze
            // direction.
            Vector3d forward = eye.Orientation.Transform(new Vector3d(0, 0, 1));
            // The trace works in world units of 4096 per camera unit, so the eye position is
            // scaled up before tracing.
            Vector3d origin = new(eye.Position.X * 4096, eye.Position.Y * 4096, eye.Position.Z * 4096);
            // The ray reaches 1000 camera units ahead, for example 4,096,000 world units along the
            // gaze.
            Vector3d end = new(origin.X + (forward.X * 4096 * 1000), origin.Y + (forward.Y * 4096 * 1000), origin.Z + (forward.Z * 4096 * 1000));
            // With terrain present, the nearest of the object and terrain hits wins; without it,
            // only objects are tested.
            WorldTraceCast pick = frame.Terrain is { } trace ? WorldTrace.Nearest(index.Tracer(), TerrainRayTrace.Caster(trace)) : index.Tracer();

            // A hit with a non-finite distance is treated as no reading, so the range stays null
            // rather than showing infinity.
            if (pick(new WorldTraceRequest(origin, end, WorldTraceMask.World), out WorldTraceHit hit) && double.IsFinite(hit.Distance))
            {
                // Converted back to camera units by the same 4096 factor; 8192 world units reads
                // as 2.
                binocularRange = (float)(hit.Distance / 4096);
            }
        }

        if (!frame.ShowViewModel)
        {
            return new FirstPersonResult(false, binocularRange);
        }

        PlayerCamera? camera = rig.Player;
        HumanView? view = camera?.View;

        // No view model while the rig is unposed, behind optics, or in mode animation 901; the
        // range reading is returned all the same.
        if (view is not { IsPosed: true } || binoculars || scoped || rig.Player?.ModeAnimation == 901)
        {
            return new FirstPersonResult(false, binocularRange);
        }

        // The pose flag is acknowledged only after the arms are invalidated, so the new pose is
        // picked up once.
        if (rig.Player!.PoseChanged)
        {
            // The subject poses both this rig's mesh and the weapon's skeleton matrix.
            frame.Arms?.Invalidate();
            rig.Player.AcknowledgePose();
        }

        // An explicit projection from the frame wins; otherwise one is built from the view-model
        // field of view, far plane and aspect.
        Matrix4f projection = frame.Projection ?? ViewModelProjection.Create(frame.ViewModelTanX, frame.FarPlane, frame.AspectRatio);

        Vector3d? displacement = null;
        Matrix3f? displacementOrientation = null;
        BoneAttachment? drawnWeapon = rig.Player.HeldWeapon;
        BoneAttachment? drawnSecondary = rig.Player.HeldWeaponSecondary;
        BoneAttachment? drawnTertiary = rig.Player.HeldWeaponTertiary;
        float displacementWeight = 0;

        // A single-stepped off-grid camera lands the displacement on the whole of the span;
        // anything else interpolates it from both ticks it settled between.
        bool singleStepped = !frame.Smooth && rig.Player.IsViewDisplaced;

        // A blend of 1 lands the whole displacement at once, with weight 0 below.
        float blend = singleStepped ? 1f : frame.TickBlend;

        if ((frame.Smooth || singleStepped) && rig.Player.HasViewTickPair)
        {
            (displacement, displacementOrientation, BoneAttachment? smoothedWeapon, BoneAttachment? smoothedSecondary, BoneAttachment? smoothedTertiary) = rig.Player.SmoothedRig(blend);

            // Smoothed attachments fall back to the raw held ones when the rig reports none for a
            // slot.
            drawnWeapon = smoothedWeapon ?? drawnWeapon;
            drawnSecondary = smoothedSecondary ?? drawnSecondary;
            drawnTertiary = smoothedTertiary ?? drawnTertiary;
            // The displacement weight is the complement of the blend: 0.25 through the tick weighs
            // 0.75.
            displacementWeight = 1 - blend;
        }

        // View-model depth and first-person geometry stay set from here until the matching reset
        // after the charge draw.
        ViewModelDepth.Begin(_device);
        _device.SetFirstPersonGeometry(true);

        FixedFunctionSun? sun = frame.Sun;

        IViewModelPresenter? arms = frame.Arms;

        if (arms is not null)
        {
            arms.Sun = sun;
        }

        IHeldWeaponPresenter? held = frame.Held;

        if (held is not null)
        {
            held.Sun = sun;
        }

        frame.Arms?.Draw(view, in eye, in projection, displacement, displacementWeight, displacementOrientation);

        // Following happens before the hidden-weapon skip.
        LoadedMission? loadedMission = frame.LoadedForWeapon;
        IHeldWeaponPresenter? heldSubject = frame.Held;

        if (loadedMission is not null && heldSubject is not null)
        {
            FollowHeldWeapon(heldSubject, loadedMission);
        }

        // The weapon is hidden while the hands are on or holding the bomb, and until the presenter
        // has loaded.
        if (rig.Player.Weapons?.HideFirstPersonWeapon != true && !rig.Player.HandsOnBomb && !rig.Player.HoldsBomb && drawnWeapon is { } weaponAttachment && held is { IsReady: true })
        {
            // Keyed by the weapon, so a swap reloads the subject rather than redrawing the outgoing mesh.
            held.Draw(weaponAttachment, in eye, in projection, rig.Player.FiredThisTick && !rig.Player.M203LaunchedThisTick, rig.Player.ShotSequence, magazineAttachment: drawnSecondary, movingPartAttachment: drawnTertiary);
        }

        // In the right hand, after the weapon; the offset rides the smoothed weapon.
        if (rig.Player.FirstPersonBombClip is var (animation, time))
        {
            DrawCharge(view, animation, time, drawnWeapon, in eye, in projection, frame.Sun);
        }

        _device.SetFirstPersonGeometry(false);

        return new FirstPersonResult(true, binocularRange);
    }

    private void DrawCharge(HumanView rig, int animation, float time, BoneAttachment? drawnWeapon, in Camera3D eye, in Matrix4f projection, FixedFunctionSun? sun)
    {
        _charges ??= new BombRenderer(_device, _logger);
        _charges.Sun = sun;

        // The hand node's offset carried from the player actor's origin to the eye-space gun.
        Vector3d lag = drawnWeapon is { } gun ? gun.Position - rig.HeldWeapon!.Position : default;

        foreach (Igi2AttachedPart part in Igi1BombAnimations.InHand(rig.Pose(), animation, time))
        {
            Vector3d position = new(rig.Position.X + part.Position.X + lag.X, rig.Position.Y + part.Position.Y + lag.Y, rig.Position.Z + part.Position.Z + lag.Z);

            _charges.DrawModel(part.Model, new BoneAttachment(position, part.Orientation), in eye, in projection);
        }
    }

    /// <summary>Points the presenter at the held weapon's <c>GunModel</c>, once per change.</summary>
    public void FollowHeldWeapon(IHeldWeaponPresenter held, LoadedMission loadedMission)
    {
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(loadedMission);

        PlayerCamera? camera = player();

        // Nothing is done until the weapon changes; the change is acknowledged before loading, so
        // a failed load is not retried.
        if (camera is not { WeaponChanged: true })
        {
            return;
        }

        camera.AcknowledgeWeaponChange();

        switch (camera.HeldWeaponType)
        {
            // Only a non-empty gun model that loads successfully is logged.
            case { GunModel: { Length: > 0 } gun } holding when held.Load(loadedMission, gun):
                _logger.Information("Weapon", $"Holding {holding.ScriptId} ('{holding.GunModel}') on view bone {3}.");
                break;
        }
    }

    /// <summary>The camera's collaborators for one frame, read once up front.</summary>
    private readonly record struct Rig(PlayerCamera? Player, ObjectCollisionIndex? Solids);
}
