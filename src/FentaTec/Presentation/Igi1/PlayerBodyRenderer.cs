using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Physics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Game.Weapons;
using FentaTec.Rendering;
using FentaTec.Game;
namespace FentaTec.Presentation.Igi1;
/// <summary>Its pose renders in the main skinned pass.</summary>
internal sealed class PlayerBodyRenderer
{
    private readonly SoldierRenderer _owner;
    private readonly IGraphicsDevice _device;
    private readonly SoldierSimulation _sim;
    private readonly SoldierPlayerBody _state;
    private readonly IFentaTecLogger _logger;
    // The same record NPCs ragdoll with.
    private RagdollBody? _ragdoll;
    private SoldierGroup? _group;
    private SoldierMember? _member;
    private bool _active;
    private float _facing;
    // Static prop or floor height under each drawn step.
    private Igi1HumanAi.GroundQuery _ground;
    /// <summary>The placement the player was last put at, in units.</summary>
    public Vector3d? FeetUnits { get; private set; }
    public bool FollowVisible { get; set; } = true;
    public bool IsActive => _active;
    public PlayerBodyRenderer(SoldierRenderer owner, IGraphicsDevice device, SoldierSimulation sim, IFentaTecLogger logger, SoldierPlayerBody? state = null)
    {
        _owner = owner;
        _device = device;
        _sim = sim;
        _state = state ?? sim.PlayerBodyState;
        _logger = logger;
        _captureTick = -1;
        _skinTick = -1;
    }
    /// <summary>
    /// Loads the body: a view of <paramref name="model"/> posed by <paramref name="animations"/>,
    /// its skinned mesh, standing at <paramref name="position"/> (units) and facing
    /// <paramref name="gamma"/>. The view and model go into the body's state, where the
    /// simulation climbs, follows and hit-tests it. False when the model cannot be found, posed
    /// or uploaded; each case has been logged and no body is drawn.
    /// </summary>
    public bool Load(LoadedMission mission, string model, BoneAnimationSet animations, Vector3d position, float gamma)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentException.ThrowIfNullOrEmpty(model);
        ArgumentNullException.ThrowIfNull(animations);
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        // The previous body's meshes go first, so a failed load leaves nothing to draw.
        Release();

        SoldierView view;
        try
        {
            view = new SoldierView(new HumanSoldierTask
            {
                SoldierModel = model,
                SpawnPosition = position,
                SpawnGamma = gamma,
                BoneHierarchy = animations.Skeleton.Id,
            }, animations);
        }
        catch (ArgumentException e)
        {
            _logger.Warning("Soldier", $"The player body '{model}' could not take its animations: {e.Message}");
            return false;
        }

        if (!SoldierBodyModel.TryPose(mission, model, view, _logger, out SoldierBodyModel? body,
                out MeshGeometry? geometry, out Vertex3D[]? standSkin))
        {
            return false;
        }

        MeshHandle groupMesh;
        MeshHandle memberMesh;
        try
        {
            groupMesh = _device.CreateMesh(standSkin, geometry.Indices);
            memberMesh = _device.CreateAnimatedMesh(standSkin, geometry.Indices);
        }
        catch (Exception e) when (e is ArgumentException || e is GraphicsDeviceException)
        {
            _logger.Warning("Soldier", $"The player body '{model}' did not upload: {e.Message}");
            return false;
        }

        (LoadedPack? pack, MtpInstance? instance) = SoldierMeshBuilder.FindInstance(mission, model);
        _group = new SoldierGroup(new SoldierModelGroup(body), geometry, groupMesh, instance, pack!);
        _member = new SoldierMember(new SoldierAgent(view, position), memberMesh);
        _group.AddDrawn(_member);
        _state.View = view;
        _state.Model = body;
        _facing = gamma;
        FeetUnits = position;
        view.PlaceAt(position, Matrix3f.FromEngineEulerAngles(0f, 0f, gamma));
        return true;
    }
    public void Kill(int deathAnimation, Vector3d feet, float gamma, int bone = -1, Vector3d travel = default, WeaponCategory category = default, Vector3d velocity = default)
    {
        if (_state.View is null)
        {
            return;
        }
        _facing = gamma;
        _state.SuppressRootHeight = false;
        _state.View.PlaceAt(feet, Matrix3f.FromEngineEulerAngles(0f, 0f, gamma));
        _state.View.Kill(deathAnimation);
        _active = true;
        // The ragdoll is seeded at the pelvis height, feet plus the clip's root sample Z, in the
        // orientation PlaceAt just set, so PlaceAt must run before it.
        _ragdoll = _owner.SeedRagdoll(_state.View, new Vector3d(feet.X, feet.Y, feet.Z + _state.View.RootSample.Z), _state.View.Orientation, bone, travel, category, velocity, _group?.Body.Model, _member?.CarriedWeapon);
        // Snapping makes the previous and current tick placement equal, so the first interpolated
        // frame of the fall does not slide from the old standing spot.
        CaptureTickState(snap: true);
        if (_member is not null)
        {
            // Clearing both flags stops the renderer cross-fading from the living pose into the
            // corpse's first pose.
            _member.HasFrameState = false;
            _member.HasTickState = false;
        }
        // Kill leaves the current clip in place when the requested one is missing; this check is
        // the only sign of that.
        if (_state.View.CurrentAnimation != deathAnimation)
        {
            _logger.Warning("Soldier", $"The player's death clip {deathAnimation} is not in its set; the body keeps clip {_state.View.CurrentAnimation} and will not fall.");
        }
    }
    public void Revive()
    {
        SoldierView? view = _state.View;
        if (view is null)
        {
            return;
        }
        // Dropping the ragdoll first makes Placement fall back to the view's own position before
        // the snap capture below.
        _ragdoll = null;
        _active = false;
        view.Respawn();
        CaptureTickState(snap: true);
    }
    public void Tick()
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        if (!_active || _state.View is null || _member is null)
        {
            return;
        }
        MefModel? model = _group?.Body.Model;
        if (model is null)
        {
            return;
        }
        _state.View.Tick();
        Vector3f rootStep = _state.View.RootMotion();
        // Root motion comes out in the body's unrotated frame; turning it by the facing yaw puts
        // it into world axes before it is added to the position.
        Vector3d delta = SoldierDeathFall.RotateAboutZ(
            new Vector3d(rootStep.X, rootStep.Y, rootStep.Z),
            _facing);
        double x = _state.View.Position.X + delta.X;
        double y = _state.View.Position.Y + delta.Y;
        // The new height is settled against the ground query, with 2048 passed as the search range
        // in 4096ths of a unit, so the fall cannot sink through a prop or floor.
        double z = SoldierDeathFall.SettleOnGround(_ground, x, y, _state.View.Position.Z + delta.Z, _state.View.Position.Z, 2048.0);
        _state.View.PlaceAt(new Vector3d(x, y, z), _state.View.Orientation);
        var ragdoll = _ragdoll;
        if (ragdoll is not null)
        {
            // The muscle clip only guides the ragdoll while it is younger than this many ticks;
            // after that it falls freely.
            double muscleTicks = SoldierFrameInterpolator.MuscleTicks();
            ragdoll.Step(
            _sim.RagdollWorldForCorpses(),
            GameplayCVars.RagdollSubsteps.Value,
            GameplayCVars.RagdollGravity.Value,
            GameplayCVars.RagdollMuscleClip.Value && ragdoll.Age < muscleTicks
            ? _state.View?.UnrotatedPose()
            : null,
            muscleTicks);
            // An invalid ragdoll is dropped so Placement and Reskin go back to the view's clip
            // pose instead of reading a body that left the level.
            if (!ragdoll.IsValid)
            {
                _ragdoll = null;
                _logger.Warning("Soldier", "The player's ragdoll left the level; falling back to the death clip.");
            }
        }
        // Skinning comes before capture, so the tick's stored placement matches the pose just
        // uploaded.
        Reskin(_state.View, model);
        CaptureTickState(snap: false);
    }
    /// <summary>Places the hidden player's mannequin at its feet - for the spectator body.</summary>
    /// <remarks>
    /// The camera stays first-person and the weapon stays hidden; only the soldier's pose
    /// and skin are kept on the player's placement, ticked once a frame like a death fall.
    /// </remarks>
    /// <param name="feetUnits">The player's feet, in units - its <c>Body</c> sphere minus its radius.</param>
    /// <param name="facing">Yaw about +Z, matching the capsule orientation.</param>
    public void StandAt(Vector3d feetUnits, float facing)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        FeetUnits = feetUnits;
        var view = _state.View;
        if (view is null)
        {
            return;
        }
        // Shown is still false before the first placement, which is what makes the capture below
        // snap.
        bool firstPlacement = !_state.Shown;
        _facing = facing;
        _state.SuppressRootHeight = false;
        view.PlaceAt(feetUnits, Matrix3f.FromEngineEulerAngles(0f, 0f, facing));
        // A later call within the same tick only moves the placement; it redraws without ticking
        // the clip a second time.
        bool redraw = !firstPlacement;
        // Compare with _skinTick so the clip is ticked and skinned at most once per simulation
        // tick however often this runs per frame.
        if (firstPlacement || _skinTick != _sim.TickCount)
        {
            var model = _group?.Body.Model;
            if (model is not null)
            {
                view.Tick();
                Reskin(view, model);
                redraw = true;
            }
        }
        if (!redraw)
        {
            return;
        }
        _state.Shown = true;
        CaptureTickState(firstPlacement);
        if (firstPlacement && _member is not null)
        {
            // A mesh slot survives a rebuild; the retained old pose must not cross-fade it.
            _member.HasFrameState = false;
        }
    }
    /// <summary>Places the player's mannequin and drives its upper body from the carrier's state.</summary>
    /// <remarks>
    /// A restage through the same item reports itself, so <paramref name="pose"/> is assigned a
    /// clip only when it actually changed instead of restarting every lowering every frame.
    /// </remarks>
    public void Follow(
        Vector3d feetUnits, float facing, int animation, bool loops, in PlayerBodyPose pose)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        FeetUnits = feetUnits;
        var view = _state.View;
        if (view is null)
        {
            return;
        }
        // Following plays the same first-placement role here that Shown plays in StandAt.
        bool firstPlacement = !_state.Following;
        _facing = facing;
        _state.SuppressRootHeight = false;
        // Zero means keep the current state clip; any other value is handed to PlayStateAnimation
        // on every call.
        if (animation != 0)
        {
            view.PlayStateAnimation(animation, loops);
        }
        // The sequence number, not the clip, decides a restart, so the same clip staged again
        // restarts while an unchanged sequence is left running.
        if (pose.UpperBodySequence != _state.UpperBodySequence)
        {
            _state.UpperBodySequence = pose.UpperBodySequence;
            // A negative upper-body clip means stop the layer instead of playing one.
            if (pose.UpperBodyAnimation < 0)
            {
                view.StopUpperBodyAnimation();
            }
            else
            {
                view.PlayUpperBodyAnimation(
                    pose.UpperBodyAnimation,
                    pose.UpperBodyLoops,
                    pose.UpperBodyBlendSeconds,
                    restart: true);
            }
        }
        // Aim pitch is applied before the tick below, so the skinned pose already carries it.
        view.LookAlong(pose.AimPitch);
        view.PlaceAt(feetUnits, Matrix3f.FromEngineEulerAngles(0f, 0f, facing));
        bool redraw = !firstPlacement;
        if (firstPlacement || _skinTick != _sim.TickCount)
        {
            var model = _group?.Body.Model;
            if (model is not null)
            {
                view.Tick();
                Reskin(view, model);
                redraw = true;
            }
        }
        if (!redraw)
        {
            return;
        }
        _state.Following = true;
        CaptureTickState(firstPlacement);
        if (firstPlacement && _member is not null)
        {
            // A new mesh slot may still hold the previous pose; without this it would cross-fade
            // from it on the first frame.
            _member.HasFrameState = false;
        }
    }
    /// <summary>Where the carrier's hand is this frame - the muzzle tip's anchor.</summary>
    /// <returns>
    /// The tick's placement carrying the frame-interpolated root and hand, so a dragged
    /// muzzle tip holds still between server ticks like the body it is carried by.
    /// </returns>
    public BoneAttachment? HandAttachment()
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        var view = _state.View;
        // Bone 22 is the bone this class reads as the hand; poses with 22 or fewer bones give no
        // anchor, and neither does a dead body.
        if (!_active && _state.Following && view is not null && _member is not null
            && view.UnrotatedPose() is { } hp
            && 22 < hp.BoneCount)
        {
            // last tick: the bone the depiction draws, and the placement it is drawn in
            Vector3f hand = hp.Positions[22];
            Matrix3f heldRotation = hp.Rotations[22];
            if (_owner.FrameSmooth && _member.HasHandState)
            {
                // Hand position is lerped and its rotation interpolated between the last two tick
                // captures by the frame alpha, matching the body's own smoothing.
                hand = _member.PrevTickHandPosition
                    + (_member.TickHandPosition - _member.PrevTickHandPosition) * _owner.FrameAlpha;
                Matrix3f from = _member.PrevTickHandRotation;
                Matrix3f to = _member.TickHandRotation;
                heldRotation = Interpolation.InterpolateRotation(ref from, ref to, _owner.FrameAlpha);
            }
            var (where, orientation) = Placement();
            // When the body is placed every frame, its position is already current and lerping
            // would lag it by a tick.
            if (_owner.FrameSmooth && _hasTickState && !PlacedEveryFrame)
            {
                where = Vector3d.Lerp(_prevTickWhere, _tickWhere, _owner.FrameAlpha);
            }
            // the bone lies in the body's frame: rotate it back out, then place it in the render
            Vector3f fromBody = orientation.Transposed().Transform(hand);
            return new BoneAttachment(
                new Vector3d(where.X * 4096.0 + fromBody.X, where.Y * 4096.0 + fromBody.Y, where.Z * 4096.0 + fromBody.Z),
                orientation * heldRotation);
        }
        return null;
    }
    /// <summary>Where the held skeleton is this frame, in world units, for a body that does not have one of its own.</summary>
    /// <param name="pose">The world-space pose to read a bone from.</param>
    /// <param name="whereUnits">The tick's placement carrying the frame-interpolated root.</param>
    /// <param name="orientation">The same placement's rotation.</param>
    /// <returns>
    /// <see langword="false"/> unless this body is posed - an idle or dead player has no skeleton to lend.
    /// </returns>
    public bool TryGetPosedFrame(out BonePose pose, out Vector3d whereUnits, out Matrix3f orientation)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        // The out values are set even on failure; pose is null then and must not be read unless
        // true is returned.
        pose = null!;
        whereUnits = default;
        orientation = Matrix3f.Identity;
        var view = _state.View;
        if (view is null || (!_state.Following && !_state.Climbing))
        {
            return false;
        }
        pose = view.UnrotatedPose();
        var (where, rotation) = Placement();
        // Same root smoothing as HandAttachment, so a borrowed bone lines up with this body's
        // drawn hand.
        if (_owner.FrameSmooth && _hasTickState && !PlacedEveryFrame)
        {
            where = Vector3d.Lerp(_prevTickWhere, _tickWhere, _owner.FrameAlpha);
        }
        // Placement works in units of 4096; this converts back to world units, for example 1.5
        // becomes 6144.
        whereUnits = where * 4096.0;
        orientation = rotation;
        return true;
    }
    public BoneAttachment? BoneAttachmentOf(int bone)
    {
        // An out-of-range bone index returns null instead of throwing.
        if (!TryGetPosedFrame(out var pose, out var where, out var rotation) || bone < 0 || bone >= pose.BoneCount)
        {
            return null;
        }
        return InFrame(where, rotation, pose.Positions[bone], pose.Rotations[bone]);
    }
    /// <summary>A bone's anchor within a placed body.</summary>
    /// <param name="whereUnits">The body's placement, in world units.</param>
    /// <param name="orientation">The body's render rotation.</param>
    /// <param name="position">The bone's position in the body's frame, 4096ths of a unit.</param>
    /// <param name="rotation">The bone's rotation in the body's frame.</param>
    public static BoneAttachment InFrame(Vector3d whereUnits, Matrix3f orientation, Vector3f position, Matrix3f rotation)
    {
        // The placement is row-vector: v * orientation + origin, so the inverse maps worldwards.
        Matrix3f fromOrientation = orientation.Transposed();
        // The transpose is the inverse because the orientation is a pure rotation.
        Vector3f rotated = fromOrientation.Transform(position);
        return new BoneAttachment(
            new Vector3d(
                whereUnits.X + rotated.X,
                whereUnits.Y + rotated.Y,
                whereUnits.Z + rotated.Z),
            orientation * rotation);
    }
    public Vector3d? HeadAnchorMetres()
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        var view = _state.View;
        if (view is null || (!_state.Following && !_state.Climbing))
        {
            return null;
        }
        BonePose pose = view.UnrotatedPose();
        // Without a sixth bone the head is taken 6963.2 above the feet, which is 1.7 times 4096.
        Vector3f head = 5 < pose.BoneCount
            ? pose.Positions[5]											// head bone (BipHead)
            : new Vector3f(0f, 0f, 6963.2f);							// standing estimate (~1.7 m)
        var (where, orientation) = Placement();
        // Unlike the hand and bone anchors, this lerp is applied even when PlacedEveryFrame is
        // set.
        if (_owner.FrameSmooth && _hasTickState)
        {
            where = Vector3d.Lerp(_prevTickWhere, _tickWhere, _owner.FrameAlpha);
        }
        // The bone offset is divided by 4096 to join the unit placement, then the tag lift is
        // added straight up.
        Vector3f local = orientation.Transposed().Transform(head);
        return new Vector3d(
            where.X + local.X / 4096.0,
            where.Y + local.Y / 4096.0,
            where.Z + local.Z / 4096.0 + HeadTagLiftMetres);
    }
    // The tag is drawn a fixed distance above the head; the lift below is that gap.
    private const double HeadTagLiftMetres = 0.42;
    public void StartLadderAnimation(int animation, bool loops, bool backwards = false, bool paused = false)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        var view = _state.View;
        if (view is null)
        {
            return;
        }
        _state.StartTraversalAnimation(view, animation, loops, backwards, paused, true);
        // A new traversal clip starts a fresh history, so the next capture and skin are taken anew
        // and nothing blends from the previous clip.
        ResetTraversalHistory();
    }
    public void StartInteractionAnimation(int animation, bool loops)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        var view = _state.View;
        if (view is null)
        {
            return;
        }
        _state.StartTraversalAnimation(view, animation, loops, false, false,
            !PlayerCamera.KeepsRootHeight(animation));
        ResetTraversalHistory();
    }
    private void ResetTraversalHistory()
    {
        _hasTickState = false;
        _skinTick = -1;
        if (_member is not null)
        {
            _member.HasFrameState = false;
        }
    }
    public void AdvanceLadderAnimation(
        float facing, out Vector3d rootDelta, out float? rungEventTime, out bool ended)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        rootDelta = default;
        rungEventTime = null;
        ended = false;
        var view = _state.View;
        // Without a view or a loaded model, the outputs stay zero, null and false and nothing
        // advances.
        if (view is null || _group?.Body.Model is not { } model)
        {
            return;
        }
        _state.Climbing = true;
        _facing = facing;
        view.Tick();
        Vector3f rootStep = view.RootMotion();
        rootDelta = SoldierDeathFall.RotateAboutZ(
            new Vector3d(rootStep.X, rootStep.Y, rootStep.Z),
            facing);
        // The rung event time and the end flag are read after the tick, so they describe the step
        // just taken.
        rungEventTime = view.LadderBoundaryTime;
        ended = view.ClipEndedThisTick;
        Reskin(view, model);
    }
    public void PoseClip(
        int animation, float time, Vector3d feet, float facing)
    {
        var view = _state.View;
        if (view is null)
        {
            return;
        }
        // The follow pose is hidden first, so the clip below is not drawn over by the standing
        // body.
        _state.HideFollowing();
        // The clip is restarted only when entering the climb or switching clips; otherwise it is
        // just held at the given time.
        if (!_state.Climbing || view.CurrentAnimation != animation)
        {
            if (PlayerCamera.IsLadderAnimation(animation))
            {
                // Every ladder clip loops except the top-out clip, which plays once.
                StartLadderAnimation(
                    animation, animation != PlayerCamera.LadderTopAnimation);
            }
            else
            {
                StartInteractionAnimation(animation, loops: false);
            }
        }
        view.HoldLadderClip(time);
        // Advancing after holding the clip applies the held time to the pose; the root motion and
        // events it returns are thrown away.
        AdvanceLadderAnimation(facing, out _, out _, out _);
        PlaceClimbing(feet, facing);
    }
    public void StopClimbing()
    {
        // A body taken by the death branch belongs to the ragdoll, not to the traversal.
        if (_state.Climbing)
        {
            _state.HideClimbing();
        }
    }
    /// <summary>Places the last child-less ladder pose without advancing it.</summary>
    public void PlaceClimbing(Vector3d taskPosition, float facing)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        var view = _state.View;
        if (view is null)
        {
            return;
        }
        _state.Climbing = true;
        _facing = facing;
        view.PlaceAt(taskPosition, Matrix3f.FromEngineEulerAngles(0f, 0f, facing));
        // A second placement within one tick reuses the skin already uploaded and only moves the
        // placement.
        if (_skinTick != _sim.TickCount && _group?.Body.Model is { } model)
        {
            Reskin(view, model);
        }
        CaptureTickState(false);
    }
    private void Reskin(SoldierView view, MefModel model)
    {
        if (_member is null || _group is null || !_member.Mesh.IsValid)
        {
            return;
        }
        // A live ragdoll's pose takes precedence over the clip, so the corpse skins from the
        // physics limbs.
        BonePose input = _ragdoll?.Pose() ?? view.UnrotatedPose();
        _member.DrawnPose = input;
        // The corpse's limb chain does not move every frame. Pay only when the pose really did.
        if (!_member.PoseUploads.ShouldUpload(input))
        {
            // An unchanged pose still counts as skinned for this tick, so callers do not retry it
            // until the next tick.
            _skinTick = _sim.TickCount;
            return;
        }
        if (!SoldierSkinning.Upload(_device, _member, _group.Geometry, model, input))
        {
            // A failed upload leaves _skinTick alone, so the next call within the tick tries
            // again.
            return; // another body of the same skeleton holds it; that one's skin will be right
        }
        _skinTick = _sim.TickCount;
    }
    /// <summary>
    /// Where the body stands, in units: the corpse's moving origin while it falls, else the pose's
    /// <c>RootSample.Z</c> relief over the foot-centred placement.
    /// </summary>
    internal Vector3d DrawnOriginForTesting => Placement().Where * 4096.0;
    private (Vector3d Where, Matrix3f Orientation) Placement()
    {
        var body = _ragdoll;
        if (body is not null)
        {
            // Ragdoll origins are in 4096ths and already in world orientation, hence the identity
            // rotation.
            return (body.Origin / 4096.0, Matrix3f.Identity);
        }
        var view = _state.View;
        // The root sample's Z lifts the drawn origin off the feet unless the state asks for it
        // suppressed.
        double relief = _state.SuppressRootHeight || view is null ? 0.0 : view.RootSample.Z;
        return view is null
            ? (default, Matrix3f.Identity)
            : (new Vector3d(view.Position.X / 4096.0, view.Position.Y / 4096.0, (view.Position.Z + relief) / 4096.0),
            view.Orientation);
    }
    private void CaptureTickState(bool snap)
    {
        var view = _state.View;
        if (view is null)
        {
            return;
        }
        var (where, orientation) = Placement();
        // A snap or empty history sets both ticks to the same spot, so interpolation has nothing
        // to slide across.
        if (snap || !_hasTickState)
        {
            _prevTickWhere = where;
        }
        else if (_captureTick != _sim.TickCount)
        {
            _prevTickWhere = _tickWhere;
        }
        _tickWhere = where;
        if (_state.Following && _member is not null && 22 < view.UnrotatedPose().BoneCount)
        {
            var pose = view.UnrotatedPose();
            Vector3f hand = pose.Positions[22];
            Matrix3f rotation = pose.Rotations[22];
            bool first = snap || !_member.HasHandState;
            // The hand history follows the same rule: reset on a snap, shift on a new tick, keep
            // previous on a repeat capture.
            _member.PrevTickHandPosition = first ? hand
                : _captureTick != _sim.TickCount ? _member.TickHandPosition : _member.PrevTickHandPosition;
            _member.PrevTickHandRotation = first ? rotation
                : _captureTick != _sim.TickCount ? _member.TickHandRotation : _member.PrevTickHandRotation;
            _member.TickHandPosition = hand;
            _member.TickHandRotation = rotation;
            _member.HasHandState = true;
        }
        _captureTick = _sim.TickCount;
        _hasTickState = true;
    }
    internal bool PlacedEveryFrame { get; set; }
    // Player body placement capture: PlaceClimbing can commit twice in one frame, and tasks can
    // run before more than one output tick.
    private Vector3d _tickWhere;
    private Vector3d _prevTickWhere;
    private bool _hasTickState;
    private int _captureTick;
    private int _skinTick;
    internal void ResolveFrameState()
    {
        if (_state.View is null || _member is null)
        {
            return;
        }
        var (where, orientation) = Placement();
        if (_owner.FrameSmooth && _hasTickState && !PlacedEveryFrame)
        {
            where = Vector3d.Lerp(_prevTickWhere, _tickWhere, _owner.FrameAlpha);
        }
        // With no earlier frame state, PreviousDrawn is null, so the first frame has nothing to
        // blend from.
        _member.PreviousDrawn = _member.HasFrameState
            ? (_member.DrawnWhere, _member.DrawnOrientation)
            : null;
        _member.DrawnWhere = where;
        _member.DrawnOrientation = orientation;
        // A pose flip since the last frame forces the previous blend to 1, so the old weight does
        // not leak across the flip.
        _member.PreviousPoseBlend = _member.PoseFlippedSinceFrame ? 1f : _member.PoseBlend;
        // Blend weight 1 minus alpha: at alpha 0.25 the previous pose weighs 0.75; without
        // smoothing it is 0.
        _member.PoseBlend = _owner.FrameSmooth ? 1f - _owner.FrameAlpha : 0f;
        _member.PoseFlippedSinceFrame = false;
        _member.NoHistoryThisFrame = !_member.HasFrameState;
        _member.HasFrameState = true;
    }
    public void Draw(in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_owner.IsDisposed, _owner);
        bool visible = _active || _state.Climbing || _state.Shown
            || (_state.Following && FollowVisible);
        // Hidden while following: the body is still submitted to the traced world for its shadow.
        bool tracedOnly = !visible && _state.Following;
        if (!(visible || tracedOnly) || _state.View is null || _member is null || _group is null)
        {
            return;
        }
        if (tracedOnly)
        {
            SubmitToTracedWorld(in camera, _member, _group);
            return;
        }
        _device.SetProjection(in projection);
        // Culling is off because the body is drawn two-sided, as the material's two-side lighting
        // row expects.
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestAndWrite);
        Matrix4f modelView = camera.CreateModelView(_member.DrawnWhere, _member.DrawnOrientation);
        // The death fall renders between ticks like an NPC's corpse.
        _device.SetPoseInterpolation(_member.PoseBlend, _member.PreviousPoseBlend);
        // Alpha testing is turned off on the first frame without history; the material is reset to
        // the default right after the draw.
        _device.SetMaterialOverride(new SurfaceMaterial(0.6f, 0f, 0f, NoHistory: _member.NoHistoryThisFrame));	// flicker fix
        _owner.DrawSubsets(_group, _member, in modelView);
        _device.SetMaterialOverride(SurfaceMaterial.Default);
        _device.ClearPoseInterpolation();
    }
    /// <summary>Renders the player body into the traced frame for shadows only.</summary>
    /// <remarks>
    /// The traced world is <c>TracesRays</c> alone, so adding this body can neither change who
    /// the player's rays hit nor widen their reach; with no reader the device skips the mesh.
    /// The rasteriser's own path is kept to the visible placements - the shadow needs the
    /// geometry and nothing else, and the far pass has no pose blend to set.
    /// </remarks>
    private void SubmitToTracedWorld(in Camera3D camera, SoldierMember member, SoldierGroup group)
    {
        Matrix4f modelView = camera.CreateModelView(member.DrawnWhere, member.DrawnOrientation);
        int submitted = 0;
        int textured = 0;
        string firstSampled = "none";
        foreach (MeshSubset subset in group.Geometry.Subsets)
        {
            // Empty subsets are skipped and not counted as submitted.
            if (subset.IndexCount == 0)
            {
                continue;
            }
            TextureHandle texture = TextureHandle.None;
            if (subset.HasMaterial
                && group.Instance is { } instance
                && group.Pack is { } pack
                && pack.TryGetTextureName(instance, subset.MaterialSlot, out string name))
            {
                texture = _owner.Textures.Get(name);
                if (texture != TextureHandle.None)
                {
                    textured++;
                    if (firstSampled == "none")
                    {
                        firstSampled = name;
                    }
                }
            }
            submitted++;
            _device.SubmitTracedMesh(
                member.Mesh,
                subset.IndexOffset,
                subset.IndexCount,
                in modelView,
                texture);
        }
        // The summary is logged once per renderer, on the first traced submission.
        if (!_tracedReported)
        {
            _tracedReported = true;
            _logger.Information(
                "Soldier",
                $"Player body in the traced world: {submitted} subset(s), {textured} with a texture "
                + $"(first '{firstSampled}'); instance {(group.Instance is null ? "absent" : "present")}, "
                + $"pack {(group.Pack is null ? "absent" : "present")}.");
        }
    }
    private bool _tracedReported;
    internal void Release()
    {
        // The group's mesh and the member's mesh are destroyed separately, and only when each is
        // still valid.
        if (_group is not null && _group.Mesh.IsValid)
        {
            _device.DestroyMesh(_group.Mesh);
        }
        if (_member is not null && _member.Mesh.IsValid)
        {
            _device.DestroyMesh(_member.Mesh);
        }
        _state.View = null;
        _state.Model = null;
        _group = null;
        _member = null;
        _ragdoll = null;
        _active = false;
        _state.Climbing = false;
        _state.Shown = false;
        _state.Following = false;
        _state.UpperBodySequence = -1;
        _state.RootHeightAtStart = 0.0;
        _hasTickState = false;
        // Tick markers go back to -1, which no tick count matches, so the next skin and capture
        // both run fresh.
        _captureTick = -1;
        _skinTick = -1;
    }
}
