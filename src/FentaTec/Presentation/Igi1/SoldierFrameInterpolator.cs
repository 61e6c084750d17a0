namespace FentaTec.Presentation.Igi1;

using Core.Diagnostics;
using Core.Numerics;
using Formats.Animation;
using Formats.World;
using Game;
using Game.Igi1.Ai;
using Game.Igi1.Physics;
using Game.Igi1.Player;
using Game.Physics;
using Game.Weapons;
using Game.World;
using Rendering;

/// <summary>
/// Owns the per-frame interpolation between each soldier's tick records: the previous tick's
/// placement blends toward the latest one until the next tick's output arrives.
/// </summary>
internal sealed class SoldierFrameInterpolator
{
    // Id of one soldier whose cutscene placement is traced to the log.
    private static readonly string? TracedCutsceneActor =
        Environment.GetEnvironmentVariable("FENTATEC_TRACE_CUTSCENE_ACTOR");

    /// <summary>
    /// Engine units per metre: positions held in engine units divide by this to give the metre
    /// placements drawn here, so 8192 units draw at 2 metres.
    /// </summary>
    private const double Scale = 4096d;
    /// <summary>
    /// Converts the muscle window from seconds to animation ticks: 0.5 s gives 15 ticks.
    /// </summary>
    private const double AnimationFps = 30d;
    /// <summary>
    /// Bone index read as the hand that carries the weapon; poses with no more than 22 bones get no
    /// hand frame.
    /// </summary>
    private const int HandBone = 22;

    private readonly List<SoldierGroup> _groups;
    private readonly SoldierSimulation _sim;
    private readonly IFentaTecLogger _logger;
    private float _frameAlpha;
    private bool _frameSmooth;

    public SoldierFrameInterpolator(List<SoldierGroup> groups, SoldierSimulation sim, IFentaTecLogger logger)
    {
        _groups = groups;
        _sim = sim;
        _logger = logger;
        // Starts at the latest tick so that a frame drawn before any BeginFrame shows the tick
        // placement unblended.
        _frameAlpha = 1f;
    }

    public float FrameAlpha => _frameAlpha;
    public bool FrameSmooth => _frameSmooth;

    public void BeginFrame(float tickFraction, bool smooth)
    {
        // Fractions outside [0, 1] would extrapolate past either tick record, so they are clamped
        // first.
        var alpha = Math.Clamp(tickFraction, 0f, 1f);
        _frameAlpha = alpha;
        _frameSmooth = smooth;

        // Ground snaps are dropped before any soldier resolves, so each frame queries the floor
        // afresh.
        _sim.ForgetGroundSnaps();

        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
                ResolveFrameState(member, alpha, smooth);
    }

    /// <summary>
    /// Resolves one soldier's draw-frame transform from his tick records and the frame fraction.
    /// </summary>
    internal void ResolveFrameState(SoldierMember member, float alpha, bool smooth)
    {
        // A soldier with no tick record gets one now, so the blend below never reads unset fields.
        if (!member.HasTickState) CaptureTickState(member);

        // Blending is skipped when the two tick records match, which keeps a resting soldier's
        // placement exact.
        var where = smooth && member.PrevTickWhere != member.TickWhere
            ? Vector3d.Lerp(member.PrevTickWhere, member.TickWhere, alpha)
            : member.TickWhere;
        // Facing blends along the shorter arc; an unchanged facing keeps the tick's full
        // orientation rather than rebuilding it from yaw alone.
        var orientation = smooth && member.PrevTickFacing != member.TickFacing
            ? Matrix3f.FromEngineEulerAngles(0f, 0f,
                Interpolation.LerpAngle(member.PrevTickFacing, member.TickFacing, alpha))
            : member.TickOrientation;

        // Null on a soldier's first frame, so consumers of the previous draw know there is nothing
        // to blend from.
        member.PreviousDrawn = member.HasFrameState ? (member.DrawnWhere, member.DrawnOrientation) : null;
        member.DrawnWhere = where;
        member.DrawnOrientation = orientation;

        // Pose blend weight toward the previous tick's pose; a pose flipped since the last
        // frame starts from full weight.
        member.PreviousPoseBlend = member.PoseFlippedSinceFrame ? 1f : member.PoseBlend;
        // Weight falls from 1 at the start of the tick to 0 at its end; unsmoothed frames show the
        // latest pose only.
        member.PoseBlend = smooth ? 1f - alpha : 0f;
        member.PoseFlippedSinceFrame = false;
        member.NoHistoryThisFrame = !member.HasFrameState;
        member.HasFrameState = true;

        // Held weapon: re-derive the attach-bone transform from pose + interpolated hand frame,
        // so it moves continuously through the tick rather than stepping.
        if (member.Weapon != null && member.HasHandState)
        {
            Vector3f handOffset;
            Matrix3f handRotation;
            if (smooth)
            {
                // Straight linear blend of the hand offset; at alpha 0.25 it lies a quarter of the
                // way from the previous tick's hand to the latest.
                handOffset = member.PrevTickHandPosition + (member.TickHandPosition - member.PrevTickHandPosition) * alpha;
                var from = member.PrevTickHandRotation;
                var to = member.TickHandRotation;
                handRotation = Interpolation.InterpolateRotation(ref from, ref to, alpha);
            }
            else
            {
                handOffset = member.TickHandPosition;
                handRotation = member.TickHandRotation;
            }

            // hand-local → body-centre → body-local → world.
            var toBody = orientation.Transposed();
            // The offset is in engine units, hence the division by Scale before it is added to the
            // metre placement.
            var rotatedOffset = toBody.Transform(handOffset);
            member.PreviousWeapon = member.HasWeaponFrameState
                ? (member.DrawnWeaponOrigin, member.DrawnWeaponRotation)
                : null;
            member.DrawnWeaponOrigin = new Vector3d(
                where.X + rotatedOffset.X / Scale,
                where.Y + rotatedOffset.Y / Scale,
                where.Z + rotatedOffset.Z / Scale);
            member.DrawnWeaponRotation = orientation * handRotation;
            member.HasWeaponFrameState = true;
        }
    }

    /// <summary>Settles one soldier's tick record once his mind has decided off his bones.</summary>
    internal void CaptureTickState(SoldierMember member)
    {
        // Placement is taken before the tick fields are overwritten, so the previous record below
        // still holds the earlier tick.
        var (where, orientation) = TickPlacementOf(member);

        // Tracing fires only for the named actor and only on every 30th tick, to keep the log
        // readable.
        if (TracedCutsceneActor is { } traced &&
            traced == member.Agent.View.Soldier.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) &&
            _sim.TickCount % 30 == 0)
        {
            var clip = member.Agent.View.Bones.SourceOf(0);
            _logger.Warning("Soldier.CutsceneActor",
                $"tick={_sim.TickCount} actor={traced} active={ConditionalContainerGate.IsTaskActive(member.Agent.View.Soldier)} " +
                $"scene={_sim.Cutscenes?.ActiveScene?.Id} staged={member.Agent.IsCutsceneActor} where={where} " +
                $"view={member.Agent.View.Position} clip={member.Agent.View.CurrentAnimation} time={clip?.Time} " +
                $"root={member.Agent.View.RootSample} delta={member.Agent.View.RootMotion()}");
        }

        var facing = SoldierSimulation.FacingOf(ref orientation);
        // On the first capture the previous record copies the current one, so the first frames
        // draw without blending from an unset origin.
        member.PrevTickWhere = member.HasTickState ? member.TickWhere : where;
        member.PrevTickFacing = member.HasTickState ? member.TickFacing : facing;
        member.TickWhere = where;
        member.TickFacing = facing;
        member.TickOrientation = orientation;

        // Held-weapon attachment frame — only meaningful when something's actually carried.
        if (member.Weapon != null)
        {
            // The pose last drawn is preferred, so the hand matches what is on screen.
            var pose = member.DrawnPose ?? member.Agent.View.UnrotatedPose();
            if (HandBone < pose.BoneCount)
            {
                var handOffset = pose.Positions[HandBone];
                var handRotation = pose.Rotations[HandBone];
                // A ragdoll's attachment replaces the bone frame, then a mod body's held-weapon
                // frame; otherwise the hand bone stands.
                if (member.Ragdoll is { HasAttachment: true } doll)
                {
                    handOffset = doll.AttachmentPosition;
                    handRotation = doll.AttachmentRotation;
                }
                else if (member.Styled is { } styled &&
                    SoldierRenderer.RunStyled(_logger, member, "A mod's soldier body's TryGetHeldWeapon",
                        styled, static body => (Found: body.TryGetHeldWeapon(out var o, out var r), Offset: o, Rotation: r),
                        out var hand) &&
                    hand.Found)
                {
                    handOffset = hand.Offset;
                    handRotation = hand.Rotation;
                }

                member.PrevTickHandPosition = member.HasHandState ? member.TickHandPosition : handOffset;
                member.PrevTickHandRotation = member.HasHandState ? member.TickHandRotation : handRotation;
                member.TickHandPosition = handOffset;
                member.TickHandRotation = handRotation;
                member.HasHandState = true;
            }
        }

        // Set last, so the previous-record checks above see the state from before this capture.
        member.HasTickState = true;
    }

    internal (Vector3d Where, Matrix3f Orientation) TickPlacementOf(SoldierMember member)
    {
        var view = member.Agent.View;

        // A ragdoll carries its own placement in engine units; its bones hold the orientation.
        if (member.Ragdoll is { } doll)
            return (doll.Origin / Scale, Matrix3f.Identity);

        // A cutscene owns its actor while it plays: an attached actor draws at the scene's
        // transform.
        if (member.Agent.IsCutsceneActor)
        {
            var attachWhere = default(Vector3d);
            var attachRotation = default(Matrix3f);
            if (_sim.Cutscenes?.TryGetAttachedDrawTransform(member.Agent.View.Soldier,
                out attachWhere, out attachRotation) == true)
                return (attachWhere, attachRotation);

            // An actor without gameplay movement who stands on his mind's graph keeps the
            // graph's floor.
            if (!member.Agent.HasCutsceneGameplayMovement &&
                _sim.Brains.TryGetValue(member.Agent.View, out var idle) &&
                idle.HasGraph && idle.HasGroundQuery && !idle.GraphInParentFrame &&
                idle.StoodOnGraph)
            {
                // The graph's height is used as is, with the root sample's height added on top.
                return (new Vector3d(
                    member.Agent.View.Position.X / Scale,
                    member.Agent.View.Position.Y / Scale,
                    (member.Agent.View.Position.Z + member.Agent.View.RootSample.Z) / Scale),
                    member.Agent.View.Orientation);
            }

            if (member.Agent.HasCutsceneGameplayMovement)
            {
                // Floor height is returned in engine units, to which the root sample is added
                // before converting.
                var ground = _sim.SnapToGround(
                    member.Agent.View.Position.X, member.Agent.View.Position.Y,
                    member.Agent.View.Position.Z);
                return (new Vector3d(
                    member.Agent.View.Position.X / Scale,
                    member.Agent.View.Position.Y / Scale,
                    (ground + member.Agent.View.RootSample.Z) / Scale),
                    member.Agent.View.Orientation);
            }

            // Cue root motion draws the view's own position as it stands.
            if (member.Agent.HasCutsceneRootMotion)
                return (member.Agent.View.Position / Scale, member.Agent.View.Orientation);

            // Agent.Position is taken as it stands, without the division by Scale used for the
            // view's position.
            return (member.Agent.Position, member.Agent.View.Orientation);
        }

        // A mind with a collision query drops the body's feet onto the floor — unless its
        // graph is the floor, which the mind trusts rather than snapping against.
        if (_sim.Brains.TryGetValue(member.Agent.View, out var live) && live.HasGroundQuery)
        {
            // A graph in the parent frame is not taken as the floor, so such a soldier is snapped
            // like any other.
            var floor = live.HasGraph && live.StoodOnGraph && !live.GraphInParentFrame
                ? member.Agent.View.Position.Z
                : _sim.SnapToGround(
                    member.Agent.View.Position.X, member.Agent.View.Position.Y, member.Agent.View.Position.Z);
            return (new Vector3d(
                member.Agent.View.Position.X / Scale,
                member.Agent.View.Position.Y / Scale,
                (floor + member.Agent.View.RootSample.Z) / Scale),
                member.Agent.View.Orientation);
        }

        // A mind without a ground query keeps the agent's height with the view's plan position; a
        // soldier with no mind uses the agent's position alone.
        return _sim.Brains.ContainsKey(member.Agent.View)
            ? (new Vector3d(
                member.Agent.View.Position.X / Scale,
                member.Agent.View.Position.Y / Scale,
                member.Agent.Position.Z), member.Agent.View.Orientation)
            : (member.Agent.Position, member.Agent.View.Orientation);
    }

    internal static BonePose PoseToDraw(SoldierMember member) =>
        member.Ragdoll?.Pose() ?? member.Agent.View.UnrotatedPose();

    /// <summary>
    /// Steps every soldier's ragdoll in the corpses' world; a ragdoll that leaves its level
    /// falls back to the death clip.
    /// </summary>
    public void StepRagdolls()
    {
        // With ragdolls turned off, existing bodies stay unstepped.
        if (!GameplayCVars.Ragdoll.Value) return;
        var world = _sim.RagdollWorldForCorpses();
        var substeps = GameplayCVars.RagdollSubsteps.Value;
        var gravity = GameplayCVars.RagdollGravity.Value;

        // His own clip shapes the fall for its first ticks.
        var muscleTicks = MuscleTicks();
        var blendMuscle = GameplayCVars.RagdollMuscleClip.Value;
        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
            {
                var doll = member.Ragdoll;
                if (doll == null) continue;
                // Within the muscle window the live clip pose steers the fall; after it the body
                // falls freely.
                var muscle = blendMuscle && doll.Age < muscleTicks
                    ? member.Agent.View.UnrotatedPose()
                    : null;
                doll.Step(world, substeps, gravity, muscle, muscleTicks);
                if (!doll.IsValid)
                {
                    // Clearing the ragdoll sends the soldier back to his animated pose and
                    // placement on the next capture.
                    member.Ragdoll = null;
                    _logger.Warning("Soldier", "A ragdoll left its own level; falling back to the death clip.");
                }
            }
    }

    /// <summary>How long his own clip shapes his fall, in animation ticks.</summary>
    internal static double MuscleTicks() => GameplayCVars.RagdollMuscle.Value * AnimationFps;

    /// <summary>Seals every soldier's current tick record.</summary>
    public void CaptureTickStates()
    {
        foreach (var group in _groups)
            foreach (var member in group.Soldiers)
                CaptureTickState(member);
    }

    /// <summary>
    /// Seeds a ragdoll from one soldier's current pose, carrying his velocity and the impulse
    /// of the hit that killed him.
    /// </summary>
    internal RagdollBody? SeedRagdoll(SoldierView view, Vector3d originInUnits, Matrix3f orientation,
        int bone, Vector3d travel, WeaponCategory category, Vector3d carriedVelocity, MefModel model,
        SoldierHeldWeapon? weapon, Vector3d? struck = null)
    {
        // Null means no ragdoll; callers keep the death clip.
        if (!GameplayCVars.Ragdoll.Value) return null;
        var skeleton = _sim.RagdollRigFor(view.Bones.Set, model);
        if (skeleton == null) return null;

        RagdollBody body;
        try
        {
            body = RagdollBody.Seed(
                skeleton, view.UnrotatedPose(), originInUnits, orientation,
                WeaponBody(weapon), HandBone);
        }
        catch (ArgumentException e)
        {
            _logger.Warning("Soldier", $"Could not seed a ragdoll: {e.Message}");
            return null;
        }

        body.AddVelocity(carriedVelocity);
        // Swung weapons push the body rigidly and without a struck point; everything else
        // pushes at the point it struck.
        var swung = category == WeaponCategory.Knife;
        RagdollImpulse.Apply(body, bone, travel, RagdollImpulse.MomentumOf(skeleton, category, GameplayCVars.RagdollForce.Value), swung, swung ? null : struck);
        return body;
    }

    /// <summary>
    /// The held weapon as an extra ragdoll bone, sized by its geometry's bounds in engine units.
    /// </summary>
    private static RagdollBone? WeaponBody(SoldierHeldWeapon? weapon)
    {
        // With no vertices the bounds would stay at the float extremes, so no weapon bone is
        // built.
        if (weapon == null || weapon.Geometry.Vertices.Length == 0) return null;
        var min = new Vector3f(float.MaxValue);
        var max = new Vector3f(float.MinValue);
        foreach (var v in weapon.Geometry.Vertices)
        {
            min = new Vector3f(MathF.Min(min.X, v.Position.X), MathF.Min(min.Y, v.Position.Y), MathF.Min(min.Z, v.Position.Z));
            max = new Vector3f(MathF.Max(max.X, v.Position.X), MathF.Max(max.Y, v.Position.Y), MathF.Max(max.Z, v.Position.Z));
        }
        const float scale = 4096f; // metres → engine units
        return RagdollWeapon.FromBounds(min * scale, max * scale);
    }
}
