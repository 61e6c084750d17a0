/*
 * Drives the player's own soldier body through its lifecycle and feeds the shared simulation's
 * player-body flags. Callers stand or follow the body each tick, run ladder or interaction clips,
 * or kill it, after which Tick advances the death clip and a ragdoll. Each path re-skins the mesh
 * at most once per simulation tick and records a tick position, so ResolveFrameState can blend
 * between the last two ticks before Draw submits the body. Draw picks the raster path or, while a
 * hidden follow body is held, the traced world. Release frees the meshes and clears the shared
 * flags.
 */
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;
using GarnoVik.Game;
using GarnoVik.Game.Igi1.Ai;
using GarnoVik.Game.Igi1.Physics;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1;

internal sealed class PlayerBodyRenderer
{
    /// <summary>
    /// Index into the unrotated bone pose; every read first checks it against BoneCount and gives
    /// up when the skeleton is smaller.
    /// </summary>
    private const int RightWeaponBone = 22;
    /// <summary>
    /// Placement divides view and ragdoll positions by this and HandAttachment multiplies them
    /// back, so 8192 units become 2.0 and return as 8192.
    /// </summary>
    private const double LevelUnitFactor = 4096.0;

    private readonly SoldierRenderer _owner;
    private readonly IGraphicsDevice _device;
    private readonly SoldierSimulation _sim;
    private readonly IGarnoVikLogger _logger;
    private RagdollBody? _ragdoll;
    private SoldierGroup? _group;
    private SoldierMember? _member;
    private bool _active;
    /// <summary>
    /// Yaw used to turn clip root motion into world space in Tick; set by every call that places
    /// the body.
    /// </summary>
    private float _facing;
    private Igi1HumanAi.GroundQuery? _ground;
    private Vector3d _tickWhere;
    /// <summary>
    /// With _tickWhere, the last two tick positions in scaled units that frame smoothing lerps
    /// between.
    /// </summary>
    private Vector3d _prevTickWhere;
    private bool _hasTickState;
    /// <summary>
    /// Tick number of the last CaptureTickState; -1 until the first capture, so that capture counts
    /// as a new tick.
    /// </summary>
    private int _captureTick;
    /// <summary>
    /// Tick number of the last completed reskin; -1 forces the next placement call to reskin.
    /// </summary>
    private int _skinTick;
    private bool _tracedReported;

    public PlayerBodyRenderer(
        SoldierRenderer owner,
        IGraphicsDevice device,
        SoldierSimulation sim,
        IGarnoVikLogger logger)
    {
        _owner = owner;
        _device = device;
        _sim = sim;
        _logger = logger;
        // Both counters start at -1 so the first comparison with the simulation's tick count
        // always differs.
        _captureTick = -1;
        _skinTick = -1;
        FollowVisible = true;
    }

    public Vector3d? FeetUnits { get; private set; }

    public bool FollowVisible { get; set; }

    public bool IsActive => _active;

    public Vector3d? RagdollCentre => _ragdoll?.Centre;

    /// <summary>
    /// Returns without any change when the simulation has no player body view.
    /// </summary>
    public void Kill(int deathAnimation, Vector3d feet, float gamma,
        int bone = -1, Vector3d travel = default,
        WeaponCategory category = default, Vector3d velocity = default)
    {
        if (_sim.PlayerBodyView is not { } body)
        {
            return;
        }

        _facing = gamma;
        // Clears height tweaks left by other animation paths so the death pose sits on the feet
        // position.
        _sim.PlayerBodySuppressRootHeight = false;
        _sim.PlayerBodyVisualLift = 0.0;
        body.PlaceAt(feet,
            Matrix3f.FromEngineEulerAngles(0.0f, 0.0f, gamma));
        body.Kill(deathAnimation);
        _active = true;

        // Seeds the ragdoll with the feet raised by the clip's root sample height, so it starts at
        // the body's pelvis rather than at the floor.
        _ragdoll = _owner.SeedRagdoll(body,
            new Vector3d(feet.X, feet.Y, feet.Z + body.RootSample.Z),
            body.Orientation, bone, travel, category, velocity,
            _group?.Body.Model);
        // Snapping makes the previous and current tick positions equal, so the first smoothed
        // frame does not slide from where the live body stood.
        CaptureTickState(snap: true);

        if (_member is { } member)
        {
            // Clearing both histories stops frame and pose interpolation from blending the death
            // pose with the last living frame.
            member.HasFrameState = false;
            member.HasTickState = false;
        }

        // The view keeps its current clip when the death clip is missing, so a mismatch after Kill
        // is the sign that the body will stay upright.
        if (body.CurrentAnimation != deathAnimation)
        {
            _logger.Warning("Soldier",
                $"The player's death clip {deathAnimation} is not in its set; " +
                $"the body keeps clip {body.CurrentAnimation} and will not fall.");
        }
    }

    /// <summary>
    /// Advances a killed body; does nothing before Kill or after Release because every required
    /// piece must be present.
    /// </summary>
    public void Tick()
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        if (!_active || _sim.PlayerBodyView is not { } view || _member is null ||
            _group?.Body.Model is not { } model)
        {
            return;
        }

        view.Tick();

        // The clip's root motion is local to the body, so it is rotated by the death facing before
        // being added to the world position.
        Vector3f translate = view.RootMotion();
        Vector3d world = SoldierDeathFall.RotateAboutZ(
            new Vector3d(translate.X, translate.Y, translate.Z), _facing);
        double x = view.Position.X + world.X;
        double y = view.Position.Y + world.Y;
        double z = view.Position.Z + world.Z;
        // The ground is queried from 2048 units above the new point, and a hit replaces the height
        // so the falling body lands on the floor beneath it.
        if (_ground is { } ground && ground(x, y, z + 2048.0, out double floorZ))
        {
            z = floorZ;
        }

        view.PlaceAt(new Vector3d(x, y, z), view.Orientation);

        if (_ragdoll is { } body)
        {
            body.Step(_sim.RagdollWorldForCorpses(),
                GameplayCVars.RagdollSubsteps.Value,
                GameplayCVars.RagdollGravity.Value);
            // Dropping an invalid ragdoll makes Placement and Reskin fall back to the view and its
            // death clip on the same tick.
            if (!body.IsValid)
            {
                _ragdoll = null;
                _logger.Warning("Soldier",
                    "The player's ragdoll left the level; " +
                    "falling back to the death clip.");
            }
        }
        Reskin(view, model);
        CaptureTickState(snap: false);
    }

    /// <summary>
    /// Shows the standing body at the player's feet. FeetUnits is stored before the view check so
    /// it stays current even without a body.
    /// </summary>
    public void StandAt(Vector3d feetUnits, float facing)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        FeetUnits = feetUnits;

        // Retained after the player is killed too. Their pose may no longer
        // be refreshed, but the established body remains visible at the
        // corpse instead of blinking out for one frame.
        if (_sim.PlayerBodyView is not { } view)
        {
            return;
        }

        bool wasHidden = !_sim.PlayerBodyShown;

        _facing = facing;
        _sim.PlayerBodySuppressRootHeight = false;
        _sim.PlayerBodyVisualLift = 0.0;
        view.PlaceAt(feetUnits, Matrix3f.FromEngineEulerAngles(0.0f, 0.0f, facing));

        // When the body was already shown this starts true, so the code below always runs; it only
        // returns early when a hidden body has no model to skin.
        bool materialsChanged = !wasHidden;

        // A just-shown body is always reskinned; otherwise at most once per tick, because Reskin
        // records the tick in _skinTick.
        if (wasHidden || _skinTick != _sim.TickCount) // reskin only when the body visibly needs one
        {
            if (_group?.Body.Model is { } model)
            {
                view.Tick();
                Reskin(view, model);
                materialsChanged = true;
            }
        }

        if (!materialsChanged)
        {
            return;
        }

        _sim.PlayerBodyShown = true;
        CaptureTickState(snap: wasHidden);
        if (wasHidden)
        {
            // The snap is a teleport onto the player: drawn where the
            // previous body stood it would smear across the room for one
            // frame. Restart the interpolation from the new position.
            _member?.HasFrameState = false;
        }
    }

    /// <summary>
    /// Same flow as StandAt, but for the following body, which also carries state and upper-body
    /// animation, aim pitch and the hand history.
    /// </summary>
    public void Follow(Vector3d feetUnits, float facing, int animation, bool loops,
        in PlayerBodyPose pose)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        FeetUnits = feetUnits;

        if (_sim.PlayerBodyView is not { } view)
        {
            return;
        }

        bool wasHidden = !_sim.PlayerBodyFollowing;

        _facing = facing;
        _sim.PlayerBodySuppressRootHeight = false;
        _sim.PlayerBodyVisualLift = 0.0;
        // Zero leaves the current state clip playing.
        if (animation != 0)
        {
            view.PlayStateAnimation(animation, loops);
        }

        // The upper-body clip only changes when the pose's sequence number changes, so repeating
        // the same pose each tick does not restart it; a negative clip stops the upper body.
        if (pose.UpperBodySequence != _sim.PlayerBodyUpperBodySequence)
        {
            _sim.PlayerBodyUpperBodySequence = pose.UpperBodySequence;
            if (pose.UpperBodyAnimation < 0)
            {
                view.StopUpperBodyAnimation();
            }
            else
            {
                view.PlayUpperBodyAnimation(pose.UpperBodyAnimation,
                    pose.UpperBodyLoops, pose.UpperBodyBlendSeconds);
            }
        }

        view.LookAlong(pose.AimPitch);
        view.PlaceAt(feetUnits, Matrix3f.FromEngineEulerAngles(0.0f, 0.0f, facing));

        bool materialsChanged = !wasHidden;

        if (wasHidden || _skinTick != _sim.TickCount) // reskin only when the body visibly needs one
        {
            if (_group?.Body.Model is { } model)
            {
                view.Tick();
                Reskin(view, model);
                materialsChanged = true;
            }
        }

        if (!materialsChanged)
        {
            return;
        }

        _sim.PlayerBodyFollowing = true;
        CaptureTickState(snap: wasHidden);
        if (wasHidden)
        {
            // The snap is a teleport onto the player: drawn where the
            // previous body stood it would smear across the room for one
            // frame. Restart the interpolation from the new position.
            _member?.HasFrameState = false;
        }
    }

    /// <summary>
    /// Gives the world-space attachment for the right weapon bone, or null when the body is not
    /// following, missing, or too small.
    /// </summary>
    public BoneAttachment? HandAttachment()
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        if (!_sim.PlayerBodyFollowing || _sim.PlayerBodyView is not { } view ||
            _member is not { } member)
        {
            return null;
        }

        BonePose bones = view.UnrotatedPose();
        if (RightWeaponBone >= bones.BoneCount)
        {
            return null;
        }

        Vector3f modelPos = bones.Positions[RightWeaponBone];
        Matrix3f modelRot = bones.Rotations[RightWeaponBone];
        // Blends the hand between its two captured ticks by FrameAlpha; at alpha 0.25 the position
        // lies a quarter of the way from the previous tick to the current one.
        if (_owner.FrameSmooth && member.HasHandState)
        {
            Vector3f prevPosition = member.PrevTickHandPosition;
            Vector3f tickPosition = member.TickHandPosition;
            modelPos = prevPosition + (tickPosition - prevPosition) * _owner.FrameAlpha;
            Matrix3f prevRotation = member.PrevTickHandRotation;
            Matrix3f tickRotation = member.TickHandRotation;
            modelRot = Interpolation.InterpolateRotation(
                ref prevRotation, ref tickRotation, _owner.FrameAlpha);
        }

        (Vector3d where, Matrix3f orientation) = Placement();
        if (_owner.FrameSmooth && _hasTickState)
        {
            where = Vector3d.Lerp(_prevTickWhere, _tickWhere, _owner.FrameAlpha);
        }

        // The transposed orientation maps model space into world space; the bone offset is added
        // to the placement scaled back into level units.
        Matrix3f modelToWorld = orientation.Transposed();
        Vector3f world = modelToWorld.Transform(modelPos);
        return new BoneAttachment(
            new Vector3d(where.X * LevelUnitFactor + world.X,
                where.Y * LevelUnitFactor + world.Y,
                where.Z * LevelUnitFactor + world.Z),
            orientation * modelRot);
    }

    public void StartLadderAnimation(int animation, bool loops,
        bool backwards = false, bool paused = false)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        if (_sim.PlayerBodyView is not { } view)
        {
            return;
        }

        // Both traversal starters hand the clip to the simulation and then discard history so
        // nothing interpolates from the pre-traversal pose.
        _sim.StartPlayerTraversalAnimation(view, animation, loops,
            backwards, paused, true, 0.0);
        ResetTraversalHistory();
    }

    public void StartInteractionAnimation(int animation, bool loops)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        if (_sim.PlayerBodyView is not { } view)
        {
            return;
        }

        // The sixth argument is true only for the clip of locomotion state 41; the last is 512 for
        // wire clips and 0 otherwise.
        _sim.StartPlayerTraversalAnimation(view, animation, loops,
            false, false,
            animation == HumanLocomotionStates.For(41).AnimationId,
            // Wires leave through an exact wall plane, not just above the
            // spline; keep collision honoring wall answers for the brief
            // outside half-body while the head/eye point remains inside.
            SoldierSimulation.IsWireAnimation(animation)
                ? 512.0
                : 0.0);
        ResetTraversalHistory();
    }

    private void ResetTraversalHistory()
    {
        _hasTickState = false;
        // Setting -1 guarantees the next PlaceClimbing reskins, since no tick count equals it.
        _skinTick = -1;
        if (_member is { } member)
        {
            member.HasFrameState = false;
        }
    }

    /// <summary>
    /// Advances the ladder clip and reports its root motion, rung timing and end without moving the
    /// body; the caller places it later with PlaceClimbing. Outputs stay at their defaults when the
    /// view or model is missing.
    /// </summary>
    public void AdvanceLadderAnimation(float facing,
        out Vector3d rootDelta, out float? rungEventTime, out bool ended)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        rootDelta = default;
        rungEventTime = null;
        ended = false;
        if (_sim.PlayerBodyView is not { } view ||
            _group?.Body.Model is not { } model)
        {
            return;
        }

        _sim.PlayerBodyClimbing = true;
        _facing = facing;
        view.Tick();
        Vector3f translate = view.RootMotion();
        // The delta is rotated by the climb facing so the caller can add it directly to a world
        // position.
        rootDelta = SoldierDeathFall.RotateAboutZ(
            new Vector3d(translate.X, translate.Y, translate.Z), facing);
        rungEventTime = view.LadderBoundaryTime;
        ended = view.ClipEndedThisTick;
        Reskin(view, model);
    }

    // Each tick's climb step, placed at its task node so the body rides
    // the authored route instead of drifting with the ladder clip's own
    // root motion.
    public void PlaceClimbing(Vector3d taskPosition, float facing)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);

        if (_sim.PlayerBodyView is not { } view)
        {
            return;
        }

        _sim.PlayerBodyClimbing = true;
        _facing = facing;
        view.PlaceAt(taskPosition, Matrix3f.FromEngineEulerAngles(0.0f, 0.0f, facing));

        // Reskins only if AdvanceLadderAnimation or another call has not already done so this
        // tick.
        if (_skinTick != _sim.TickCount && _group?.Body.Model is { } model)
        {
            Reskin(view, model);
        }

        CaptureTickState(snap: false);
    }

    /// <summary>
    /// Skins the mesh from the ragdoll pose when one exists, else from the view's unrotated pose.
    /// </summary>
    private void Reskin(SoldierView view, MefModel model)
    {
        if (_member is not { } member || _group is null || !member.Mesh.IsValid)
        {
            return;
        }

        BonePose pose = _ragdoll is { } ragdoll
            ? ragdoll.Pose()
            : view.UnrotatedPose();
        // The drawn pose is recorded even when the upload is skipped, so it always matches the
        // pose the body is in.
        member.DrawnPose = pose;
        if (!member.PoseUploads.ShouldUpload(pose))
        {
            // A pose that needs no upload still counts as skinned for this tick.
            _skinTick = _sim.TickCount;
            return;
        }

        if (!SoldierSkinning.Upload(_device, member, _group.Geometry, model, pose))
        {
            // A failed upload leaves _skinTick unchanged, so the next placement call in the same
            // tick tries again.
            return;
        }

        _skinTick = _sim.TickCount;
    }

    internal Vector3d DrawnOriginForTesting => Placement().Where * LevelUnitFactor;

    /// <summary>
    /// Returns the body's origin and orientation divided into scaled units; the ragdoll origin
    /// wins, and a missing view gives the zero origin.
    /// </summary>
    private (Vector3d Where, Matrix3f Orientation) Placement()
    {
        if (_ragdoll is { } body)
        {
            return (body.Origin / LevelUnitFactor, Matrix3f.Identity);
        }

        if (_sim.PlayerBodyView is not { } view)
        {
            return (default, Matrix3f.Identity);
        }

        // The root sample height lifts the drawn body unless the simulation suppresses it; the
        // visual lift is always added.
        double heightOffset = (_sim.PlayerBodySuppressRootHeight
            ? 0.0
            : view.RootSample.Z) + _sim.PlayerBodyVisualLift;
        return (new Vector3d(view.Position.X / LevelUnitFactor,
            view.Position.Y / LevelUnitFactor,
            (view.Position.Z + heightOffset) / LevelUnitFactor),
            view.Orientation);
    }

    private void CaptureTickState(bool snap)
    {
        if (_sim.PlayerBodyView is not { } view)
        {
            return;
        }

        (Vector3d where, Matrix3f _) = Placement();
        // On a snap or first capture the previous position copies the current one, so lerping
        // gives a constant.
        if (snap || !_hasTickState)
        {
            _prevTickWhere = where;
        }
        else if (_captureTick != _sim.TickCount)
        {
            _prevTickWhere = _tickWhere;
        }

        _tickWhere = where;

        if (_sim.PlayerBodyFollowing && _member is { } member)
        {
            BonePose bones = view.UnrotatedPose();
            if (RightWeaponBone < bones.BoneCount)
            {
                Vector3f position = bones.Positions[RightWeaponBone];
                Matrix3f rotation = bones.Rotations[RightWeaponBone];
                // The hand history follows the same rule as the position, and only while the body
                // is following.
                bool first = snap || !member.HasHandState;
                member.PrevTickHandPosition = first
                    ? position
                    : _captureTick != _sim.TickCount
                        ? member.TickHandPosition : member.PrevTickHandPosition;
                member.PrevTickHandRotation = first
                    ? rotation
                    : _captureTick != _sim.TickCount
                        ? member.TickHandRotation : member.PrevTickHandRotation;
                member.TickHandPosition = position;
                member.TickHandRotation = rotation;
                member.HasHandState = true;
            }
        }

        _captureTick = _sim.TickCount;
        _hasTickState = true;
    }

    /// <summary>
    /// Fixes this frame's drawn transform and pose blend from the tick history; meant to run once
    /// per frame before Draw.
    /// </summary>
    internal void ResolveFrameState()
    {
        if (_sim.PlayerBodyView is null || _member is not { } member)
        {
            return;
        }

        (Vector3d where, Matrix3f orientation) = Placement();
        if (_owner.FrameSmooth && _hasTickState)
        {
            where = Vector3d.Lerp(_prevTickWhere, _tickWhere, _owner.FrameAlpha);
        }

        // The previous frame's transform is kept only when one exists, otherwise null marks that
        // there is no history to blend from.
        member.PreviousDrawn = member.HasFrameState
            ? (member.DrawnWhere, member.DrawnOrientation) : null;
        member.DrawnWhere = where;
        member.DrawnOrientation = orientation;
        // A pose change since the last frame makes the old blend read fully 1.
        member.PreviousPoseBlend = member.PoseFlippedSinceFrame
            ? 1.0f : member.PoseBlend;
        // At FrameAlpha 0.25 the pose blend is 0.75; without smoothing it stays 0.
        member.PoseBlend = _owner.FrameSmooth ? 1.0f - _owner.FrameAlpha : 0.0f;
        member.PoseFlippedSinceFrame = false;
        member.NoHistoryThisFrame = !member.HasFrameState;
        member.HasFrameState = true;
    }

    /// <summary>
    /// Uses the transform and blend from ResolveFrameState, so that method must run first for the
    /// frame.
    /// </summary>
    public void Draw(in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        bool visible = _active || _sim.PlayerBodyClimbing || _sim.PlayerBodyShown
            || (_sim.PlayerBodyFollowing && FollowVisible);

        // A rope/wall animation that has not resumed leaves its standing body
        // hidden, but it still owns the wire event and interacting state. On a
        // traced frame the capsule must remain visible support geometry until
        // the animation actually exposes the body.
        bool tracedHolding = !visible && _sim.PlayerBodyFollowing;

        if ((!visible && !tracedHolding) ||
            _sim.PlayerBodyView is null || _member is not { } member || _group is not { } group)
        {
            return;
        }

        if (tracedHolding)
        {
            SubmitToTracedWorld(camera, member, group);
            return;
        }

        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.Normal);

        var modelView = camera.CreateModelView(member.DrawnWhere, member.DrawnOrientation);

        _device.SetPoseInterpolation(member.PoseBlend, member.PreviousPoseBlend);
        // Ignoring lighting history on frames without history keeps a newly shown body from
        // picking up stale frames.
        _device.SetMaterialOverride(new SurfaceMaterial(
            0.6f, 0.0f, 0.0f, true, member.NoHistoryThisFrame,
            false, true, false));
        _owner.DrawSubsets(group, member, modelView);

        // The override and pose blend are reset so later draws on the shared device are
        // unaffected.
        _device.SetMaterialOverride(SurfaceMaterial.Default);
        _device.ClearPoseInterpolation();
    }

    private void SubmitToTracedWorld(in Camera3D camera,
        SoldierMember member, SoldierGroup group)
    {
        var modelView = camera.CreateModelView(member.DrawnWhere, member.DrawnOrientation);

        int total = 0;
        int textured = 0;
        string firstTexture = "none";
        foreach (var subset in group.Geometry.Subsets)
        {
            // Subsets with no indices are skipped and do not count toward the totals.
            if (subset.IndexCount == 0)
            {
                continue;
            }

            // A subset with no resolvable texture is still submitted with TextureHandle.None.
            TextureHandle texture = TextureHandle.None;
            if (subset.HasMaterial && group.Instance is { } instance
                && group.Pack is { } pack
                && pack.TryGetTextureName(instance, subset.MaterialSlot, out string name))
            {
                texture = _owner.Textures.Get(name);
                if (texture != TextureHandle.None)
                {
                    textured++;
                    if (firstTexture == "none")
                    {
                        firstTexture = name;
                    }
                }
            }

            total++;
            _device.SubmitTracedMesh(member.Mesh, subset.IndexOffset, subset.IndexCount,
                modelView, texture, true, null);
        }

        // One observed frame confirms the route without a per-frame log.
        if (!_tracedReported)
        {
            _tracedReported = true;
            _logger.Information("Soldier",
                $"Player body in the traced world: {total} subset(s), " +
                $"{textured} with a texture (first '{firstTexture}'); " +
                $"instance {(group.Instance is null ? "absent" : "present")}, " +
                $"pack {(group.Pack is null ? "absent" : "present")}.");
        }
    }

    /// <summary>
    /// Meshes are destroyed only when valid; afterwards every shared player-body flag is cleared
    /// and the tick counters go back to -1, so a later body starts without history.
    /// </summary>
    internal void Release()
    {
        if (_group is { Mesh.IsValid: true } group)
        {
            _device.DestroyMesh(group.Mesh);
        }

        if (_member is { Mesh.IsValid: true } member)
        {
            _device.DestroyMesh(member.Mesh);
        }

        _sim.PlayerBodyView = null;
        _sim.PlayerBodyModel = null;
        _group = null;
        _member = null;
        _ragdoll = null;
        _active = false;
        _sim.PlayerBodyClimbing = false;
        _sim.PlayerBodyShown = false;
        _sim.PlayerBodyFollowing = false;
        _sim.PlayerBodyUpperBodySequence = -1;
        _sim.PlayerBodyVisualLift = 0.0;
        _sim.PlayerBodyRootHeightAtStart = 0.0;
        _hasTickState = false;
        _captureTick = -1;
        _skinTick = -1;
    }
}
