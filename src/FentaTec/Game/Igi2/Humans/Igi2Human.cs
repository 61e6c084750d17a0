/*
 * Simulates one game character for each tick. Move gathers the body's own step, a platform's
 * carry, a conveyor push, slope sliding and a fading impact. It then narrows the result through
 * object, ground and human collision, and records where the body stands on the platform.
 * GroundCollision finds the ground and the roof and seats the feet. Dead bodies fall and slide
 * using traces to their limb ends. The view is placed with shake, lean and weapon retraction.
 * Blood, footstep and trigger sounds, AI detection data and a save record are also handled here;
 * Locomotion.Flags carries the grounded, low-roof, wall and dead signals between these parts.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// An IGI-2 human: the layer below the ported locomotion states. Holds everything a
/// character is — the channel table the animator writes and the locomotion tasks
/// read, the collider and ground contact the move code works with, and the body
/// orientation.
///
/// <para>Deliberately abstract: a player, an enemy and a sidekick share every field
/// and differ only in which tasks drive the body.</para>
/// </summary>
public abstract partial class Igi2Human :
    FentaTec.Game.Igi2.Flow.IIgi2AreaOccupant,
    IIgi2BonedBody,
    FentaTec.Game.Ai.IAiHuman,
    IIgi2MorphTargets,
    FentaTec.Game.Ai.IAiDetectable,
    FentaTec.Game.Weapons.IWeaponCollisionTarget,
    FentaTec.Game.Igi2.Weapons.IIgi2WeaponOwner
{
    /// <summary>
    /// Sprite whose frames CreateFleshEnterEffect hands to the blood spray as the mist look.
    /// </summary>
    public const string BloodMistSprite = "blood1.spr";
    public const string BloodDropSprite = "blood2.spr";
    /// <summary>
    /// Length of the trace cast behind a wounded body to find a surface for the wound stain.
    /// CheckBoneCollision also uses it for its long downward line.
    /// </summary>
    private const double BloodStainReach = 12288d;
    /// <summary>
    /// Created on the first spray and reused for every later one, so every drop from this body
    /// lands through the same collider and callback.
    /// </summary>
    private FentaTec.Game.World.Particles.IParticleCollider? _dropLanding;
    /// <summary>
    /// A frontal hit landing closer than this to the groin position is reported as Groin by
    /// DamagePartOf, whatever its sector says.
    /// </summary>
    public const double GroinReach = 614.4;
    private Igi2BodyPose? _pose;
    private Igi2BoneBuffer? _bones;
    /// <summary>
    /// The main clip's time step on flat ground; ControlGait scales it by slope and time scale.
    /// </summary>
    public const int AnimationTicksPerFrame = 160;
    public const float LandingGroundTolerance = 819.2f;
    /// <summary>
    /// Bit set into Locomotion.Flags once by UpdateDie so the locomotion states can see the death.
    /// </summary>
    protected const uint DeadSignal = 131072u;
    /// <summary>
    /// Subtracted from a dead body's vertical speed every tick it is not yet at rest.
    /// </summary>
    private const float DeathGravity = 44.600887f;
    /// <summary>
    /// A dead body closer than this to the ground counts stabilization ticks and loses speed to
    /// DeathFriction.
    /// </summary>
    private const double DeathGroundReach = 2048d;
    private const int DeathStabilizationTicks = 150;
    /// <summary>
    /// Below this on both horizontal axes, a dead body's slide is zeroed.
    /// </summary>
    private const float DeathSlideStop = 27.306667f;
    /// <summary>
    /// Factor applied to a dead body's horizontal speed each tick near the ground: 100 becomes 70,
    /// then 49.
    /// </summary>
    private const float DeathFriction = 0.7f;
    /// <summary>
    /// Height the hip is lifted before the bone traces start, so they begin above the floor the
    /// body lies on.
    /// </summary>
    private const double BoneTraceLift = 819.2000122070312;
    private const uint DeathTraceGroups = 2550136834u;
    /// <summary>
    /// Height above the feet of the point AI aims at, used in DetectionInfo.
    /// </summary>
    public const double DetectionFeetLift = 409.6000061035156;
    private const uint AnyGroup = 4294967295u;
    /// <summary>
    /// Distance the leaned eyes stop short of a wall along the lean line.
    /// </summary>
    private const double ViewWallClearance = 204.8;
    /// <summary>
    /// Added to the view's ImpactAngle each tick. About fifteen steps reach HalfTurn, where the
    /// impact offset is dropped.
    /// </summary>
    private const float ImpactSwing = 0.20943952f;
    private const float HalfTurn = 3.1415927f;
    private const float ObjectReach = 2048f;
    /// <summary>
    /// Step per tick at which the weapon comes back out once nothing is in front of it.
    /// </summary>
    private const float RetractRelease = 75.85185f;
    /// <summary>
    /// Step per tick at which the weapon is pulled back towards a wall ahead.
    /// </summary>
    private const float RetractFollow = 113.77778f;
    /// <summary>
    /// Share of the impact offset that also dips the weapon object, so the weapon moves less than
    /// the eyes.
    /// </summary>
    private const double ObjectImpactShare = 0.075;
    private const string HumanTriggerTaskType = "Human";
    /// <summary>
    /// Wade volume per unit of water depth, clamped to 1. A depth of 2867.2 gives 0.5, and 5734.4
    /// or more gives full volume.
    /// </summary>
    private const float WadeVolumePerUnit = 0.00017438616f;
    protected const string AnimSoundTriggerTaskType = "AnimSound";
    /// <summary>
    /// Flag bit set while the feet are seated on ground and cleared when they lose it.
    /// </summary>
    protected const uint GroundedSignal = 2u;
    /// <summary>
    /// Flag bit set when a roof is nearer than LowRoofHeight. Move clears it each tick before
    /// collision runs again.
    /// </summary>
    protected const uint LowRoofSignal = 8u;
    /// <summary>
    /// Negative reach, so the first footing line sweeps downward for ground.
    /// </summary>
    private const double GroundReach = -40960d;
    private const double RoofReach = 8192d;
    /// <summary>
    /// Reach of the upward fallback sweep used when the downward one misses, to find ground the
    /// feet have sunk below.
    /// </summary>
    private const double BuriedReach = 40960d;
    private const double LowRoofHeight = 7372.8;
    /// <summary>
    /// The material probe starts this far above the ground hit and runs MaterialProbeDepth
    /// downward, so it ends 2048 below the hit.
    /// </summary>
    private const double MaterialProbeAbove = 1638.4;
    private const double MaterialProbeDepth = 3686.4;
    /// <summary>
    /// Turns the slope angle into GroundAngleFactor as a fraction of a quarter turn: 0.785 rad
    /// gives 0.5.
    /// </summary>
    private const float QuarterTurnsPerRadian = 0.63661975f;
    private const uint FootingGroups = 4294967295u;
    private const int FootingMesh = 1;
    /// <summary>
    /// Vertical band within which another human can block this one, in HumanCollision.
    /// </summary>
    private const double HumanBlockHeight = 7372.8;
    /// <summary>
    /// Horizontal radius within which another human blocks a move that comes closer.
    /// </summary>
    private const double HumanBlockRadius = 3072d;
    /// <summary>
    /// Ground whose normal Z is below this starts the body sliding in Move.
    /// </summary>
    private const float SlideSlope = 0.64279f;
    /// <summary>
    /// Scale of the ideal sliding speed built from the ground normal.
    /// </summary>
    private const float SlideSpeed = 2275f;
    /// <summary>
    /// Fastest downward slide per tick; steeper results are clamped to this.
    /// </summary>
    private const float SlideFloor = -409.6f;
    private const float QuarterTurn = 1.5707964f;
    /// <summary>
    /// Fraction of the gap between ideal and current sliding speed closed each tick.
    /// </summary>
    private const float SlideEase = 0.1f;
    /// <summary>
    /// Fraction of the impact speed kept each tick: after ten ticks about 0.35 of it remains.
    /// </summary>
    private const float ImpactDecay = 0.9f;
    /// <summary>
    /// Tolerance SnapToGround passes so the body seats on ground however far above it the feet are.
    /// </summary>
    public const float SnapTolerance = 4.096e+06f;
    /// <summary>
    /// Fraction of the muzzle-flash colour kept each tick while the flash timer runs.
    /// </summary>
    private const float FlashDecay = 0.8f;

    /// <summary>
    /// Set by SmokeArea and cleared by MaintainCough each time it runs.
    /// </summary>
    private bool _inSmoke;
    /// <summary>
    /// The cough being played, kept so a new one starts only after this one stops.
    /// </summary>
    private IIgi2SoundInstance? _cough;

    /// <summary>
    /// The weapon whose sound slot UpdateDie stops on death.
    /// </summary>
    protected abstract IIgi2HumanWeapon HumanWeapon { get; }

    public abstract bool HasFireFrame { get; }

    public abstract FentaTec.Game.Igi2.Weapons.Igi2FireFrame GetFireFrame(bool addInaccuracy);

    public abstract int WeaponObjectCount();

    public virtual bool IsAi => false;

    public virtual bool IsSideKick => false;

    /// <summary>
    /// The same point as RootPosition, computed through HeldRootPosition.
    /// </summary>
    public Vector3d SideKickPosition => HeldRootPosition();

    /// <summary>The root bone's translation carried into the world by the body's orientation.</summary>
    public Vector3d RootPosition
    {
        // Rotates the root translation by Orientation, row by row, and adds the body's Position.
        // The pose written by BodyPose keeps RootTranslation current.
        get
        {
            var o = Orientation;
            var root = RootTranslation;
            X87Single x = (X87Single)o.M12 * (X87Single)root.Y + (X87Single)o.M11 * (X87Single)root.X + (X87Single)o.M13 * (X87Single)root.Z;
            X87Single y = (X87Single)o.M22 * (X87Single)root.Y + (X87Single)o.M21 * (X87Single)root.X + (X87Single)o.M23 * (X87Single)root.Z;
            X87Single z = (X87Single)o.M32 * (X87Single)root.Y + (X87Single)o.M31 * (X87Single)root.X + (X87Single)o.M33 * (X87Single)root.Z;
            var position = Position;
            return new Vector3d(
                (x + (X87Single)position.X).Value,
                (y + (X87Single)position.Y).Value,
                (z + (X87Single)position.Z).Value);
        }
    }

    /// <summary>
    /// A fresh row-major copy each call, so callers may change it without touching Orientation.
    /// </summary>
    public float[] OrientationRows
    {
        get
        {
            var o = Orientation;
            return new[] { o.M11, o.M12, o.M13, o.M21, o.M22, o.M23, o.M31, o.M32, o.M33 };
        }
    }

    /// <summary>
    /// Set by AttachTo and cleared by Detach. While set, UpdateBody and FollowAttachment take the
    /// body's frame from the parent.
    /// </summary>
    public FentaTec.Game.World.IAttachParent? AttachParent { get; private set; }

    /// <summary>
    /// Where the body sits in the parent's frame. FollowAttachment adds each tick's move to it.
    /// </summary>
    public Vector3d AttachPosition { get; private set; }

    /// <summary>
    /// Exposes the live array, which AttachTo overwrites in place.
    /// </summary>
    public IReadOnlyList<float> AttachOrientation => _attachOrientation;

    /// <summary>
    /// Rides the body on a parent, keeping its place and orientation in the parent's frame.
    /// </summary>
    public void AttachTo(FentaTec.Game.World.IAttachParent parent, Vector3d position, IReadOnlyList<float> orientation)
    {
        // Both arguments are required; a null throws before any state changes.
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(orientation);
        AttachParent = parent;

        // The world offset from the parent's origin is multiplied by the transpose of the parent's
        // rows, which carries it into the parent's frame. With identity rows and the parent at
        // (100,0,0), a body at (150,20,0) stores (50,20,0).
        var rows = parent.AttachOrientation;
        var origin = parent.AttachPosition;
        X87Single dx = (X87Single)position.X - (X87Single)origin.X;
        X87Single dy = (X87Single)position.Y - (X87Single)origin.Y;
        X87Single dz = (X87Single)position.Z - (X87Single)origin.Z;
        AttachPosition = new Vector3d(
            (dy * (X87Single)rows[3] + dz * (X87Single)rows[6] + dx * (X87Single)rows[0]).Value,
            (dy * (X87Single)rows[4] + dz * (X87Single)rows[7] + dx * (X87Single)rows[1]).Value,
            (dy * (X87Single)rows[5] + dz * (X87Single)rows[8] + dx * (X87Single)rows[2]).Value);

        // Stores the transpose of the parent's rows times the given orientation. RiddenOrientation
        // multiplies it back by the parent's current rows, so an unmoved parent returns the given
        // orientation and a turning one carries it along.
        var f = orientation;
        _attachOrientation[0] = ((X87Single)rows[6] * (X87Single)f[6] + (X87Single)rows[3] * (X87Single)f[3] + (X87Single)rows[0] * (X87Single)f[0]).F;
        _attachOrientation[1] = ((X87Single)rows[0] * (X87Single)f[1] + (X87Single)rows[6] * (X87Single)f[7] + (X87Single)rows[3] * (X87Single)f[4]).F;
        _attachOrientation[2] = ((X87Single)rows[6] * (X87Single)f[8] + (X87Single)rows[3] * (X87Single)f[5] + (X87Single)rows[0] * (X87Single)f[2]).F;
        _attachOrientation[3] = ((X87Single)rows[7] * (X87Single)f[6] + (X87Single)rows[4] * (X87Single)f[3] + (X87Single)rows[1] * (X87Single)f[0]).F;
        _attachOrientation[4] = ((X87Single)rows[1] * (X87Single)f[1] + (X87Single)rows[7] * (X87Single)f[7] + (X87Single)rows[4] * (X87Single)f[4]).F;
        _attachOrientation[5] = ((X87Single)rows[7] * (X87Single)f[8] + (X87Single)rows[4] * (X87Single)f[5] + (X87Single)rows[1] * (X87Single)f[2]).F;
        _attachOrientation[6] = ((X87Single)rows[8] * (X87Single)f[6] + (X87Single)rows[5] * (X87Single)f[3] + (X87Single)rows[2] * (X87Single)f[0]).F;
        _attachOrientation[7] = ((X87Single)rows[2] * (X87Single)f[1] + (X87Single)rows[8] * (X87Single)f[7] + (X87Single)rows[5] * (X87Single)f[4]).F;
        _attachOrientation[8] = ((X87Single)rows[8] * (X87Single)f[8] + (X87Single)rows[5] * (X87Single)f[5] + (X87Single)rows[2] * (X87Single)f[2]).F;
    }

    /// <summary>
    /// Only the parent is dropped. AttachPosition and the stored orientation keep their last values
    /// until the next AttachTo.
    /// </summary>
    public void Detach()
    {
        AttachParent = null;
    }

    /// <summary>
    /// Moves a riding body along with its parent, adding this tick's own move in the
    /// parent's frame.
    /// </summary>
    public void FollowAttachment()
    {
        // A body with no parent is left alone.
        var parent = AttachParent;
        if (parent is null) return;

        var rows = parent.AttachOrientation;
        var speed = Speed;
        X87Single sx = (X87Single)speed.X;
        X87Single sy = (X87Single)speed.Y;
        X87Single sz = (X87Single)speed.Z;
        // The body's own step counts only while delta translation is enabled, as in Move.
        if (!IsDisableDeltaTranslation)
        {
            sx = sx + (X87Single)DeltaTranslation.X;
            sy = sy + (X87Single)DeltaTranslation.Y;
            sz = sz + (X87Single)DeltaTranslation.Z;
        }
        // Each component is narrowed to float before it is rotated into the parent's frame.
        sx = (X87Single)sx.F;
        sy = (X87Single)sy.F;
        sz = (X87Single)sz.F;

        // The world move is multiplied by the transpose of the parent's rows to become a move in
        // the parent's frame, then added to AttachPosition.
        X87Single localX = sx * (X87Single)rows[0] + sz * (X87Single)rows[6] + sy * (X87Single)rows[3];
        float localY = (sz * (X87Single)rows[7] + sy * (X87Single)rows[4] + sx * (X87Single)rows[1]).F;
        float localZ = (sx * (X87Single)rows[2] + sz * (X87Single)rows[8] + sy * (X87Single)rows[5]).F;
        X87Single ax = localX + (X87Single)AttachPosition.X;
        X87Single ay = (X87Single)localY + (X87Single)AttachPosition.Y;
        X87Single az = (X87Single)localZ + (X87Single)AttachPosition.Z;
        AttachPosition = new Vector3d(ax.Value, ay.Value, az.Value);

        var origin = parent.AttachPosition;
        // The parent's rows carry the updated local point back into the world, and the parent's
        // origin is added to give the new Position.
        X87Single wx = (X87Single)rows[2] * az + (X87Single)rows[0] * ax + (X87Single)rows[1] * ay + (X87Single)origin.X;
        X87Single wy = (X87Single)rows[4] * ay + (X87Single)rows[5] * az + (X87Single)rows[3] * ax + (X87Single)origin.Y;
        X87Single wz = (X87Single)rows[7] * ay + (X87Single)rows[8] * az + (X87Single)rows[6] * ax + (X87Single)origin.Z;
        Position = new Vector3d(wx.Value, wy.Value, wz.Value);
        // The delta has been spent on this move, so it is cleared. Speed is kept.
        DeltaTranslation = default;
    }

    /// <summary>
    /// Returns the parent's current rows times the orientation stored by AttachTo, laid out
    /// row-major for Igi2Pose.Angles in UpdateBody.
    /// </summary>
    private float[] RiddenOrientation(FentaTec.Game.World.IAttachParent parent)
    {
        var rows = parent.AttachOrientation;
        float[] own = _attachOrientation;
        var ridden = new float[9];
        for (int column = 0; column < 3; column++)
        {
            ridden[column] = ((X87Single)rows[0] * (X87Single)own[column] + (X87Single)own[6 + column] * (X87Single)rows[2] + (X87Single)rows[1] * (X87Single)own[3 + column]).F;
            ridden[3 + column] = ((X87Single)own[3 + column] * (X87Single)rows[4] + (X87Single)own[column] * (X87Single)rows[3] + (X87Single)own[6 + column] * (X87Single)rows[5]).F;
            ridden[6 + column] = ((X87Single)own[6 + column] * (X87Single)rows[8] + (X87Single)own[3 + column] * (X87Single)rows[7] + (X87Single)own[column] * (X87Single)rows[6]).F;
        }
        return ridden;
    }

    /// <summary>
    /// A bullet entering flesh: a wound stain on the surface behind the body, and a
    /// spray of blood whose drops stain where they land.
    /// </summary>
    public void CreateFleshEnterEffect(Vector3f direction, Vector3d position, Igi2Human? wounded)
    {
        // No stain or spray when the surroundings turn blood off or offer no particle system.
        if (!Surroundings.IsBlood) return;
        var particles = Surroundings.Particles;
        if (particles == null) return;

        // A zero direction stays zero, so the stain trace then has no length.
        var unit = Unit(direction);
        _stainTrace.Starts[0] = position;
        _stainTrace.Ends[0] = new Vector3d(
            ((X87Single)unit.X * (X87Single)BloodStainReach + (X87Single)position.X).Value,
            ((X87Single)unit.Y * (X87Single)BloodStainReach + (X87Single)position.Y).Value,
            ((X87Single)unit.Z * (X87Single)BloodStainReach + (X87Single)position.Z).Value);
        // The intersection object is reused between calls, so its hit and object are reset before
        // the trace writes to it.
        var stain = _stainTrace.Intersections[0];
        stain.IsHit = false;
        stain.HitObject = null;
        Surroundings.Collision.TraceLines(_stainTrace, 536870912u);

        // A stain needs a known entry material and no exit material, meaning the line ended inside
        // that surface.
        if (stain.IsHit && stain.EnterMaterial is int material && !stain.LeaveMaterial.HasValue)
        {
            var effect = Surroundings.Material(material)?.BulletEnterEffect.Parameters;
            if (effect is not null && !string.IsNullOrEmpty(effect.PenetratingBulletHole))
            {
                // For a draw r the stain size is (r + 1) × 614.4, so r = 0.5 gives 921.6.
                float size = (((X87Single)Random.NextDouble() + (X87Single)1d) * (X87Single)614.4f).F;
                // NextBounded(2u) picks one of the two wound textures.
                string texture = WoundStains[(int)Random.NextBounded(2u)];
                var surface = stain.HitObject;
                // Only a surface Igi2BulletHoles accepts takes the stain.
                if (surface is not null && Igi2BulletHoles.Takes(surface))
                {
                    var mark = new Igi2BloodStain(surface, stain, texture, size);
                    Surroundings.MarkBloodStain(in mark);
                }
            }
        }

        // With no wounded body the blood is shaded 127. Otherwise its lightmap is scaled by 128
        // and capped at 128, so a lightmap of 0.5 gives 64.
        float shade = 127f;
        if (wounded != null)
        {
            X87Single lit = (X87Single)wounded.Lightmap * (X87Single)128d;
            shade = lit.Value >= 128d ? 128f : lit.F;
        }

        // The collider's callback is StainWhereDropLands, so each drop that lands may leave its
        // own stain.
        _dropLanding ??= particles.Collider(Blood.DropCapacity, StainWhereDropLands);
        _bleeding.Spray(particles.Module, Blood, position, direction, Random,
            new Vector3f(shade, shade, shade), particles.Module.FramesOf(BloodMistSprite), _dropLanding);
    }

    /// <summary>
    /// Called by the particle collider for each landed drop. It marks a small stain on surfaces
    /// that take bullet holes.
    /// </summary>
    private void StainWhereDropLands(FentaTec.Game.Igi2.World.Igi2ParticleCollision landing)
    {
        var intersection = landing.Intersection;
        var surface = intersection.HitObject;
        if (surface is null || !Igi2BulletHoles.Takes(surface)) return;

        X87Single dx = (X87Single)landing.Start.X - (X87Single)landing.End.X;
        X87Single dy = (X87Single)landing.Start.Y - (X87Single)landing.End.Y;
        X87Single dz = (X87Single)landing.Start.Z - (X87Single)landing.End.Z;
        var normal = intersection.Normal;
        // A non-zero normal is made unit length and written back, so the stain is built with a
        // unit normal.
        if (normal.X != 0f || normal.Y != 0f || normal.Z != 0f)
        {
            normal = Unit(normal);
            intersection.Normal = normal;
        }

        // Only a drop falling onto the face of the surface leaves a stain.
        if (!((dz * (X87Single)normal.Z + dy * (X87Single)normal.Y + dx * (X87Single)normal.X).Value < 0d)) return;

        // For a draw r the drop stain size is r × 204.8 + 102.4, using TurnRoomSide's value; r =
        // 0.5 gives 204.8.
        float size = ((X87Single)Random.NextDouble() * (X87Single)TurnRoomSide + (X87Single)102.4f).F;
        // The low bit of a raw draw picks one of the two drop textures.
        string texture = DropStains[(int)Random.NextRaw() & 1];
        var mark = new Igi2BloodStain(surface, intersection, texture, size);
        Surroundings.MarkBloodStain(in mark);
    }

    /// <summary>
    /// Returns a zero vector unchanged instead of dividing by its zero length.
    /// </summary>
    private static Vector3f Unit(Vector3f v)
    {
        if (v.X == 0f && v.Y == 0f && v.Z == 0f) return v;

        X87Single length = X87Single.Sqrt((X87Single)v.X * (X87Single)v.X + (X87Single)v.Y * (X87Single)v.Y + (X87Single)v.Z * (X87Single)v.Z);
        X87Single inverse = (X87Single)1d / length;
        return new Vector3f(((X87Single)v.X * inverse).F, ((X87Single)v.Y * inverse).F, ((X87Single)v.Z * inverse).F);
    }

    public Igi2BodyModel? Model { get; set; }

    /// <summary>
    /// Falls back to the body's Position when there is no model or the name is not among its bones.
    /// </summary>
    public Vector3d BonePosition(string bone)
    {
        var model = Model;
        if (model == null) return Position;
        int index = Igi2BoneBranches.IndexOf(model.BoneNames, bone);
        return index >= 0 ? BonePosition(index) : Position;
    }

    /// <summary>
    /// A negative index, no pose, or an index past the pose's bone count gives Position. Otherwise
    /// the pose-local bone position is rotated by Orientation and added to Position.
    /// </summary>
    public Vector3d BonePosition(int index)
    {
        if (index < 0) return Position;
        var body = BodyPose();
        if (body is null || index >= body.Pose.BoneCount) return Position;

        var local = body.Pose.Positions[index];
        var o = Orientation;
        float z = ((X87Single)o.M33 * (X87Single)local.Z + (X87Single)o.M32 * (X87Single)local.Y + (X87Single)o.M31 * (X87Single)local.X).F;
        X87Single x = (X87Single)o.M13 * (X87Single)local.Z + (X87Single)o.M12 * (X87Single)local.Y + (X87Single)o.M11 * (X87Single)local.X;
        X87Single y = (X87Single)o.M23 * (X87Single)local.Z + (X87Single)o.M22 * (X87Single)local.Y + (X87Single)o.M21 * (X87Single)local.X;
        return new Vector3d(
            (x + (X87Single)Position.X).Value,
            (y + (X87Single)Position.Y).Value,
            ((X87Single)z + (X87Single)Position.Z).Value);
    }

    /// <summary>
    /// Hooks a derived body may hand to the animation while it poses the bones; none here.
    /// </summary>
    protected virtual IIgi2BoneCallbacks? BoneCallbacks => null;

    /// <summary>The pose of this tick's clips, built once and kept until the pose is touched.</summary>
    public Igi2BodyPose? BodyPose()
    {
        // The pose is rebuilt only after TouchPose. Otherwise the cached result, which may be
        // null, is returned. It stays null while the animation is not an Igi2HumanAnimation or has
        // no rig.
        if (_isPoseStale)
        {
            _pose = null;
            if (Animation is Igi2HumanAnimation animation)
            {
                var rig = animation.Rig;
                if (rig is not null)
                {
                    // The bone buffer is reused while the rig's bone count stays the same. A new
                    // one starts from the current RootTranslation.
                    if (_bones == null || _bones.BoneCount != rig.BoneCount)
                        _bones = new Igi2BoneBuffer(rig.BoneCount) { Root = RootTranslation };
                    animation.Pose(_bones, BoneCallbacks);
                    // Posing writes the root back, so RootTranslation changes as a side effect.
                    // RootPosition, HeldRootPosition and Notify all read it.
                    RootTranslation = _bones.Root;
                    var (clip, time) = animation.AttachSource;
                    _pose = new Igi2BodyPose(_bones.ToPose(rig.Parents), clip, time);
                }
            }
            _isPoseStale = false;
        }
        return _pose;
    }

    public FentaTec.Formats.Animation.BonePose? CurrentPose() => BodyPose()?.Pose;

    /// <summary>
    /// Null when no model is set.
    /// </summary>
    public Igi2BoneMesh? BoneMesh(int level) => Model?.Mesh(level);

    /// <summary>
    /// The body part a hit landed on: the struck sector's part, turned into chest or
    /// back by the side the shot came from, and into groin close to it.
    /// </summary>
    public Igi2DamagePart DamagePartOf(in FentaTec.Game.Igi2.Weapons.Igi2WeaponHit hit)
    {
        // The reverse of the shot is projected onto the body's side axis (first column) and
        // forward axis (second column). A positive front means the shot came from ahead.
        var o = Orientation;
        var shot = hit.ShotVector;
        X87Single bx = -(X87Single)shot.X;
        X87Single by = -(X87Single)shot.Y;
        X87Single bz = -(X87Single)shot.Z;
        float side = (bz * (X87Single)o.M31 + by * (X87Single)o.M21 + bx * (X87Single)o.M11).F;
        float front = (bz * (X87Single)o.M32 + by * (X87Single)o.M22 + bx * (X87Single)o.M12).F;

        int sector = hit.Intersection.Sector;
        var parts = Model?.DamageParts;
        // With no model, or a sector outside the part table, the part is the default value.
        var part = parts != null && (uint)sector < (uint)parts.Count ? parts[sector] : default;

        // Upper-body hits from behind, where front dominates side, become Back and return. A
        // frontal, front-dominated hit becomes Chest. A shot (0,-1,0) on an unturned body gives
        // front 1, side 0, so Chest.
        if (part == Igi2DamagePart.UpperBody)
        {
            if (front <= 0f && Math.Abs(front) > Math.Abs(side)) part = Igi2DamagePart.Back;
            if (front < 0f) return part;
            if (Math.Abs(front) > Math.Abs(side)) part = Igi2DamagePart.Chest;
        }

        // The groin test runs only for shots that are not from behind, and only with a model.
        if (front < 0f || Model is not { } model) return part;

        var groin = model.GroinPosition(CurrentPose(), o, Position);
        var at = hit.Intersection.Position;
        X87Single gx = (X87Single)at.X - (X87Single)groin.X;
        X87Single gy = (X87Single)at.Y - (X87Single)groin.Y;
        X87Single gz = (X87Single)at.Z - (X87Single)groin.Z;
        X87Single distance = X87Single.Sqrt(gy * gy + gz * gz + gx * gx);
        // A hit 500 from the groin position is Groin; one 700 away keeps its part.
        return distance.Value < GroinReach ? Igi2DamagePart.Groin : part;
    }

    /// <summary>
    /// Marks the cached pose stale so the next BodyPose call rebuilds it.
    /// </summary>
    internal void TouchPose()
    {
        _isPoseStale = true;
    }

    /// <summary>
    /// Starts as the rotation of three zero angles until AttachTo fills it.
    /// </summary>
    private readonly float[] _attachOrientation = EngineEuler.Rotation(0f, 0f, 0f);

    /// <summary>
    /// Skips every human, so the wound stain lands on the scenery behind the body.
    /// </summary>
    private readonly WorldLineTrace _stainTrace = new(1)
    {
        Includes = owner => owner is not Igi2Human,
    };

    private readonly FentaTec.Game.World.Particles.Particle2DBleeding _bleeding = new();

    /// <summary>
    /// Starts stale, so the first BodyPose call builds a pose.
    /// </summary>
    private bool _isPoseStale = true;

    public Igi2HumanChannels Channels { get; } = new Igi2HumanChannels();

    /// <summary>
    /// The morph targets in this human's model block.
    /// </summary>
    public float[] MorphWeights { get; } = new float[16];

    /// <summary>
    /// The stream this character's random draws come from.
    /// </summary>
    public IgiRandom Random { get; set; } = new IgiRandom(1u);

    /// <summary>
    /// The stances this character may take, narrowed by whatever blocks it from above:
    /// it cannot stand under a low ceiling.
    /// </summary>
    public Igi2AllowedStance AllowedStance { get; set; } = Igi2AllowedStance.All;

    /// <summary>
    /// Row-major. The second column (M12, M22, M32) is the forward axis that StepOnGround,
    /// DamagePartOf and the ground-normal trace use.
    /// </summary>
    public Matrix3f Orientation { get; set; } = Matrix3f.Identity;

    public float ModelRadius { get; set; } = 1f;

    public Igi2HumanView View { get; } = new Igi2HumanView();

    public Igi2HumanDamage Damage { get; } = new Igi2HumanDamage();

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// How far off the ground a character's feet may sit and still count as standing.
    /// </summary>
    public float GroundTolerance { get; set; } = LandingGroundTolerance;

    /// <summary>
    /// The blob shadow beneath this body — placed wherever it lands on the ground it
    /// stands on.
    /// </summary>
    public FentaTec.Game.World.HumanShadow Shadow { get; } = new FentaTec.Game.World.HumanShadow(40960f);

    public bool IsRotateUpperBody { get; protected set; } = true;

    public int CameraMode { get; protected set; } = 1;

    /// <summary>
    /// Room for one line per limb end, plus the short and long downward lines and the overhead
    /// line.
    /// </summary>
    private readonly WorldLineTrace _boneTrace = new(DeathTraceBones.Length + 3)
    {
        Mesh = 1,
        Includes = owner => !Igi2ObjectCollision.PassesThrough(owner),
    };

    private readonly WorldLineTrace _groundNormalTrace = new(1) { Mesh = 1 };

    /// <summary>
    /// Copied from Orientation on each Move while the dead body is still settling.
    /// </summary>
    public Matrix3f DeadOrientation { get; set; } = Matrix3f.Identity;

    public float VisibilityFactor { get; set; } = 1f;

    /// <summary>
    /// The eye and weapon traces skip whatever IsSweptThrough passes. They differ only in the mesh
    /// they test.
    /// </summary>
    private readonly WorldLineTrace _eyeTrace = new(1)
    {
        Mesh = 1,
        Includes = owner => !IsSweptThrough(owner),
    };

    private readonly WorldLineTrace _objectTrace = new(1)
    {
        Mesh = 0,
        Includes = owner => !IsSweptThrough(owner),
    };

    public Igi2DeadBodySoundCycle DeadBodySounds { get; set; } = new Igi2DeadBodySoundCycle();

    /// <summary>
    /// Two lines: the ground sweep down from the raised origin and the roof sweep up from the feet.
    /// </summary>
    private readonly WorldLineTrace _footing = new(2) { Mesh = 1 };
    /// <summary>
    /// The upward fallback sweep used when the ground sweep misses.
    /// </summary>
    private readonly WorldLineTrace _buried = new(1) { Mesh = 1 };
    private readonly WorldLineTrace _material = new(1);
    /// <summary>
    /// Reused foothold filled by the navigation graph in GraphGroundCollision.
    /// </summary>
    private readonly WorldIntersection _graphFooting = new();

    /// <summary>
    /// Copy of the last ground result. FeetSound, DeadBodySound, the conveyor push and Move's slope
    /// test all read it.
    /// </summary>
    public WorldIntersection GroundIntersection { get; } = new WorldIntersection();

    /// <summary>
    /// Starts very large so nothing counts as near the ground before the first ground collision.
    /// </summary>
    public double DistanceToGround { get; private set; } = 1.073741824e+09;

    public double DistanceToRoof { get; private set; } = 1.073741824e+09;

    public float Lightmap { get; set; } = 1f;

    public bool IsGroundCollision { get; set; } = true;

    /// <summary>
    /// Transpose of the platform's rows as they were when the relative position was last recorded.
    /// </summary>
    private readonly float[] _groundInverseOriginal = { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f };
    /// <summary>
    /// The body's orientation in the platform's frame, recorded by UpdatePlatformPosition.
    /// </summary>
    private readonly float[] _groundRelativeOrientation = { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f };

    public IReadOnlyList<FentaTec.Game.Igi2.Interaction.IIgi2Notified> Notified { get; set; } =
        Array.Empty<FentaTec.Game.Igi2.Interaction.IIgi2Notified>();

    /// <summary>
    /// Starts straight up and is eased towards the ground ahead by
    /// InterpolateZAxisToAveragedGroundNormal.
    /// </summary>
    public Vector3f AveragedGroundNormal { get; set; } = new Vector3f(0f, 0f, 1f);

    public FentaTec.Game.Player.ShotTally Shots { get; } = new FentaTec.Game.Player.ShotTally();

    /// <summary>
    /// The locomotion factory is called last, so it already sees Animation, Surroundings and every
    /// field initializer in place.
    /// </summary>
    protected Igi2Human(
        IIgi2HumanAnimation animation,
        IIgi2HumanSurroundings surroundings,
        Func<Igi2Human, TaskStateMachine> createLocomotion)
    {
        ArgumentNullException.ThrowIfNull(animation);
        ArgumentNullException.ThrowIfNull(surroundings);
        ArgumentNullException.ThrowIfNull(createLocomotion);
        Animation = animation;
        Surroundings = surroundings;
        Locomotion = createLocomotion(this);
    }

    public IIgi2HumanAnimation Animation { get; }

    public IIgi2HumanSurroundings Surroundings { get; }

    public TaskStateMachine Locomotion { get; }

    public bool IsRunning { get; protected set; }

    public Igi2HumanPose Pose { get; set; }

    public float GroundAngleFactor { get; set; }

    public float TurningSpeed { get; set; }

    public Vector3f RootTranslation { get; set; }

    public bool IsDead { get; protected set; }

    public int TimesSpotted { get; set; }

    /// <summary>
    /// Sets only the latch; unlike UpdateDie it leaves the locomotion flags and the weapon sound
    /// alone.
    /// </summary>
    public void SetDeadLatch(bool isDead)
    {
        IsDead = isDead;
    }

    public Vector3f Speed { get; set; }

    /// <summary>
    /// This tick's total move, plus the platform's speed when the body stands on a rigid object.
    /// </summary>
    public Vector3f AccumulatedSpeed { get; set; }

    /// <summary>
    /// Decays by ImpactDecay each Move before it is added to the move.
    /// </summary>
    public Vector3f ImpactSpeed { get; set; }

    public Vector3f TotalSpeed { get; set; }

    /// <summary>
    /// Set by Move whenever a conveyor pushes the body.
    /// </summary>
    public bool IsProtectedFromFallDamage { get; set; }

    public bool IsGroundRigidObject { get; private set; }

    public Vector3d GroundPreviousPosition { get; set; }

    /// <summary>
    /// Above zero, footsteps play the water splash and wade instead of the ground material's steps.
    /// </summary>
    public float WaterDepth { get; set; }

    public IIgi2SoundInstance? HitSound { get; set; }

    public bool IsDeathAnimationDone { get; protected set; }

    /// <summary>
    /// Set each Move by HandleDeathCollision. Once true, Move stops moving the dead body and
    /// RunHuman lays the blood pool.
    /// </summary>
    public bool IsDeathPositionStabilized { get; set; }

    public bool IsBloodPuddle { get; set; }

    public bool IsBloodSpriteDisabled { get; set; }

    public Vector3f BoneDeltaMovement { get; set; }

    public bool IsLockOrientation { get; protected set; }

    /// <summary>
    /// Sets the leg clip's advance from the slope the body walks on, so it does not
    /// sprint on steps.
    /// </summary>
    public void ControlGait(float timeScale)
    {
        // The slope factor is clamped to [-0.2, 1]. The step is (1 − slope) × 160 × timeScale:
        // flat ground gives 160, a factor of 0.5 gives 80, -0.2 gives 192, and 1 stops the clip.
        float slope = GroundAngleFactor;
        if (slope < -0.2f) slope = -0.2f;
        else if (slope > 1f) slope = 1f;

        Animation.MainTimeStep = X87Single.ToInt32(
            ((X87Single)1f - (X87Single)slope) * (X87Single)(double)AnimationTicksPerFrame * (X87Single)timeScale);
    }

    /// <summary>
    /// Latches a character whose damage has crossed the cap, once.
    /// </summary>
    public void UpdateDie()
    {
        // Runs once: after IsDead is set, later calls return at once.
        if (!Damage.IsFatal || IsDead) return;

        // The weapon's own sound slot is stopped on death.
        HumanWeapon.StopSoundSlot();
        IsDead = true;
        Locomotion.Flags |= DeadSignal;
    }

    /// <summary>
    /// Shakes the view by an explosion's force: a full shake close by, falling off as
    /// the eyes back away from the centre.
    /// </summary>
    protected void ShakeView(in FentaTec.Game.Igi2.Weapons.Igi2ExplosionHit hit, float angleScale)
    {
        // The distance is reduced by three times FullRange, so inside that radius the force is 1.
        // Beyond it the force falls linearly over six times FullRange. At nine times FullRange or
        // more the view is left unshaken.
        var eyes = View.Position;
        var centre = hit.Position;
        X87Single dx = (X87Single)eyes.X - (X87Single)centre.X;
        X87Single dy = (X87Single)eyes.Y - (X87Single)centre.Y;
        X87Single dz = (X87Single)eyes.Z - (X87Single)centre.Z;
        X87Single distance = X87Single.Sqrt(dy * dy + dz * dz + dx * dx) - (X87Single)hit.FullRange * (X87Single)3f;
        X87Single force;
        if (distance.Value < 0d) force = (X87Single)1f;
        else
        {
            // With FullRange 1000 and eyes 6000 from the centre, the distance is 3000 and the
            // force 1 − 3000/6000 = 0.5, so ShakeRange is 102.4 and ShakeAngle is half of
            // angleScale.
            force = (X87Single)1f - distance / ((X87Single)hit.FullRange * (X87Single)6f);
            if (force.Value < 0d || force.Value == 0d) return;
        }

        View.ShakeFactor = 1f;
        View.ShakeRange = ((X87Single)TurnRoomSide * force).F;
        View.ShakeAngle = (force * (X87Single)angleScale).F;
        // RunDownShake subtracts ShakeTime from the factor on each view update, so a factor of 1
        // runs out after ExplosionTime updates.
        View.ShakeTime = ((X87Single)1d / (X87Single)(double)hit.ExplosionTime).F;
    }

    /// <summary>
    /// Speaks one of a death's numbered takes, cutting off the hit sound still playing.
    /// </summary>
    protected void PlayDeathSound(string prefix, uint count)
    {
        // The hit sound is cut off first so the death take is not heard over it.
        HitSound?.Delete();
        HitSound = null;

        // The sound name is the prefix followed by the number drawn from NextBounded(count).
        var which = Random.NextBounded(count);
        Surroundings.PlaySound($"{prefix}{which}");
    }

    /// <summary>
    /// How many ticks a dead body has lain near the ground.
    /// </summary>
    public int DeathStabilizationTimer { get; set; }

    /// <summary>
    /// How the dead body's bones want to move off the geometry they ran into.
    /// </summary>
    public Vector3f BoneCollisionDelta { get; set; }

    /// <summary>
    /// Eases the averaged ground normal towards the normal of the ground just ahead of
    /// the body.
    /// </summary>
    public void InterpolateZAxisToAveragedGroundNormal()
    {
        // With a zero angle the across term vanishes and ahead is RingReach, so the start is 409.6
        // ahead of the feet along the forward axis and 409.6 up along the body's up axis.
        X87Single across = X87Single.Sin((X87Single)0f) * (X87Single)RingReach;
        X87Single ahead = X87Single.Cos((X87Single)0f) * (X87Single)RingReach;
        var o = Orientation;
        X87Single x = ahead * (X87Single)o.M12 + across * (X87Single)o.M11 + (X87Single)o.M13 * (X87Single)RingReach;
        X87Single y = ahead * (X87Single)o.M22 + across * (X87Single)o.M21 + (X87Single)o.M23 * (X87Single)RingReach;
        X87Single z = ahead * (X87Single)o.M32 + across * (X87Single)o.M31 + (X87Single)o.M33 * (X87Single)RingReach;
        _groundNormalTrace.Starts[0] = new Vector3d(
            (x + (X87Single)Position.X).Value,
            (y + (X87Single)Position.Y).Value,
            (z + (X87Single)Position.Z).Value);

        // The reused intersection is reset so a stale hit cannot pass as this sweep's.
        var ground = _groundNormalTrace.Intersections[0];
        ground.IsHit = false;
        ground.HitObject = null;
        Surroundings.Collision.NextZ(_groundNormalTrace, new double[] { -12288d }, 2550136832u);
        // When the sweep finds nothing below, the averaged normal stays as it was.
        if (!ground.IsHit) return;

        var normal = Normalized(ground.Normal);
        var averaged = AveragedGroundNormal;
        X87Single scale = (X87Single)1d / (X87Single)1d;
        // Closes one thirtieth of the gap per call. Averaged (0,0,1) against a hit normal (1,0,0)
        // gives an X of about 0.033 after one call.
        AveragedGroundNormal = new Vector3f(
            (((X87Single)normal.X * scale - (X87Single)averaged.X) * (X87Single)0.033333335f + (X87Single)averaged.X).F,
            (((X87Single)normal.Y * scale - (X87Single)averaged.Y) * (X87Single)0.033333335f + (X87Single)averaged.Y).F,
            (((X87Single)normal.Z * scale - (X87Single)averaged.Z) * (X87Single)0.033333335f + (X87Single)averaged.Z).F);
    }

    /// <summary>
    /// Moves a body that is falling or lying dead: under its own gravity, along
    /// whatever it ran into, until it comes to rest on the ground. <c>to</c> is the
    /// position the live move code put the body at.
    /// </summary>
    public void HandleDeathCollision(Vector3d start, ref Vector3d to)
    {
        // Cleared first, so a living body leaves with a zero bone delta too.
        BoneCollisionDelta = default;

        if (!IsDead) return;
        // A dead body stops colliding with objects from the next Move onwards.
        IsObjectCollision = false;

        int ticks = DeathStabilizationTimer;
        // Uses the timer's value from before this tick's increment. The body must have spent more
        // than 150 ticks near the ground and finished its death animation.
        bool stabilized = ticks > DeathStabilizationTicks && IsDeathAnimationDone;
        IsDeathPositionStabilized = stabilized;
        if (DistanceToGround < DeathGroundReach)
            DeathStabilizationTimer = ticks + 1;

        if (stabilized)
        {
            // Once at rest the body freezes.
            Speed = default;
            BoneCollisionDelta = default;
            return;
        }

        var previous = Speed;
        // Gravity builds on the stored vertical speed: -100 becomes -144.6. This value, not the
        // move's, becomes the next vertical speed unless a wall redirects it.
        float fallSpeed = ((X87Single)previous.Z - (X87Single)DeathGravity).F;
        X87Single fall = (X87Single)to.Z - (X87Single)start.Z;
        // Any upward part of the live move is dropped: a rise of 50 counts as 0, a fall of -30
        // stays.
        X87Single drop = !(fall.Value >= 0d) ? fall : (X87Single)0f;

        // The bone traces read Speed, so it is set to this tick's intended move before
        // CheckBoneCollision runs.
        Speed = new Vector3f(
            ((X87Single)to.X - (X87Single)start.X).F,
            ((X87Single)to.Y - (X87Single)start.Y).F,
            (drop - (X87Single)DeathGravity).F);
        CheckBoneCollision();
        var moved = Speed;
        var delta = BoneCollisionDelta;
        X87Single endZ = (X87Single)moved.Z + (X87Single)delta.Z;
        X87Single endY = (X87Single)moved.Y + (X87Single)delta.Y;
        // The final position is the start plus the intended move plus the push out of whatever the
        // bones struck.
        to = new Vector3d(
            ((X87Single)moved.X + (X87Single)delta.X + (X87Single)start.X).Value,
            (endY + (X87Single)start.Y).Value,
            (endZ + (X87Single)start.Z).Value);

        float velocity = moved.X;
        float sideways = moved.Y;
        float vertical = fallSpeed;

        // With nothing struck, the stored horizontal speed from the last tick carries on instead
        // of this tick's move.
        if (delta.X == 0f && delta.Y == 0f && delta.Z == 0f)
        {
            // A clean step free of the bones keeps its speed.
            velocity = previous.X;
            sideways = previous.Y;
        }
        else
        {
            // Charging on against a wall may only run along it.
            var slide = Normalized(delta);
            // The speed's component into the push direction is taken out. With a push of (1,0,0)
            // and a speed of -50 along X, into is -50 and the X speed becomes 0.
            X87Single into = (X87Single)slide.X * (X87Single)velocity
                + (X87Single)slide.Y * (X87Single)sideways
                + (X87Single)slide.Z * (X87Single)fallSpeed;
            if (into.Value < 0d)
            {
                float lift = (into * (X87Single)slide.Z).F;
                velocity = ((X87Single)velocity - (X87Single)slide.X * into).F;
                sideways = ((X87Single)sideways - into * (X87Single)slide.Y).F;
                vertical = ((X87Single)fallSpeed - (X87Single)lift).F;
            }
        }

        // A slow drift reads as the body having stopped, and a body on the ground
        // loses most of what speed it has left.
        if (Math.Abs(velocity) < DeathSlideStop && Math.Abs(sideways) < DeathSlideStop)
        {
            velocity = 0f;
            sideways = 0f;
        }
        if (DistanceToGround < DeathGroundReach)
        {
            velocity = ((X87Single)velocity * (X87Single)DeathFriction).F;
            sideways = ((X87Single)sideways * (X87Single)DeathFriction).F;
        }

        // Becomes the speed the next tick starts from. The delta has been used, so it is cleared.
        Speed = new Vector3f(velocity, sideways, vertical);
        BoneCollisionDelta = default;
    }

    /// <summary>
    /// Traces from the hip to each of a dead body's limb ends, down to the floor and
    /// up overhead, and gathers how the body wants to move off the geometry it has
    /// run into. The ends are carried by the speed already given to the body.
    /// </summary>
    public void CheckBoneCollision()
    {
        // If the model lacks the hip bone, BonePosition falls back to the feet, and each missing
        // limb end also falls back to the feet.
        var hip = BonePosition(BoneIndex("lower body"));
        var from = new Vector3d(hip.X, hip.Y, ((X87Single)hip.Z + (X87Single)BoneTraceLift).Value);
        int limbs = DeathTraceBones.Length;     // the limb ends, in order
        int floor = limbs;                      // straight down a short way
        int below = limbs + 1;                  // straight down a long way
        int overhead = limbs + 2;               // up from the feet

        // The limb lines and both downward lines start at the lifted hip. The overhead line gets
        // its own start at the feet.
        for (int k = 0; k < limbs + 2; k++) _boneTrace.Starts[k] = from;
        for (int k = 0; k < limbs; k++)
            _boneTrace.Ends[k] = BonePosition(BoneIndex(DeathTraceBones[k]));
        // The short downward line ends 1433.6 below the lifted hip.
        _boneTrace.Ends[floor] = new Vector3d(from.X, from.Y, ((X87Single)from.Z - (X87Single)1433.6f).Value);
        _boneTrace.Ends[below] = new Vector3d(from.X, from.Y, ((X87Single)from.Z - (X87Single)BloodStainReach).Value);
        _boneTrace.Starts[overhead] = Position;
        // The overhead line reaches 61440 up from the feet.
        _boneTrace.Ends[overhead] = new Vector3d(Position.X, Position.Y, ((X87Single)Position.Z + (X87Single)61440d).Value);

        // Every end is shifted by Speed, so the traces test where the limbs will be after this
        // tick's move.
        var carried = Speed;
        for (int k = 0; k < _boneTrace.Ends.Length; k++)
        {
            var end = _boneTrace.Ends[k];
            _boneTrace.Ends[k] = new Vector3d(
                ((X87Single)carried.X + (X87Single)end.X).Value,
                ((X87Single)carried.Y + (X87Single)end.Y).Value,
                ((X87Single)carried.Z + (X87Single)end.Z).Value);

            var p = _boneTrace.Intersections[k];
            p.IsHit = false;
            p.HitObject = null;
        }

        Surroundings.Collision.TraceLines(_boneTrace, DeathTraceGroups);

        float slideX = 0f, slideY = 0f, slideZ = 0f;
        int blocked = 0;
        for (int k = 0; k < _boneTrace.Ends.Length; k++)
        {
            var trace = _boneTrace.Intersections[k];
            // Misses are skipped, and so are hits whose normal points mostly down (Z at or below
            // -0.5).
            if (!trace.IsHit || !(trace.Normal.Z > -0.5f)) continue;

            var bone = _boneTrace.Ends[k];
            X87Single dx = (X87Single)bone.X - (X87Single)trace.Position.X;
            X87Single dy = (X87Single)bone.Y - (X87Single)trace.Position.Y;
            float dz = ((X87Single)bone.Z - (X87Single)trace.Position.Z).F;

            var n = trace.Normal;
            if (n.X != 0f || n.Y != 0f || n.Z != 0f)
            {
                X87Single inverse = (X87Single)1d / X87Single.Sqrt((X87Single)n.Z * (X87Single)n.Z
                    + (X87Single)n.X * (X87Single)n.X + (X87Single)n.Y * (X87Single)n.Y);
                n = new Vector3f(((X87Single)n.X * inverse).F, ((X87Single)n.Y * inverse).F, ((X87Single)n.Z * inverse).F);
                trace.Normal = n;
            }

            // The end's offset from the hit, projected on the unit normal, is negative when the
            // end has passed behind the surface.
            float depth = ((X87Single)dz * (X87Single)n.Z + dx * (X87Single)n.X + dy * (X87Single)n.Y).F;
            // The long downward line never pushes. Every other line that passed behind a surface
            // pushes the body back out along the normal.
            if (k != below && depth < 0f)
            {
                slideX = ((X87Single)slideX - (X87Single)depth * (X87Single)n.X).F;
                slideY = ((X87Single)slideY - (X87Single)depth * (X87Single)n.Y).F;
                // Only the short downward line and the first four limb ends (both legs and toes)
                // may lift the body. The lift is the largest of theirs, not their sum.
                if (k == floor || k < 4)
                {
                    float up = (-((X87Single)depth * (X87Single)n.Z)).F;
                    slideZ = up <= slideZ ? slideZ : up;
                }
                blocked++;
            }
        }

        // Several walls struck share the push sideways.
        if (blocked > 1)
        {
            // Horizontal pushes are averaged over the lines that pushed: two lines each pushing
            // 100 along X give 100, not 200. The lift is not averaged.
            X87Single share = (X87Single)1d / (X87Single)(float)blocked;
            slideX = (share * (X87Single)slideX).F;
            slideY = (share * (X87Single)slideY).F;
        }
        BoneCollisionDelta = new Vector3f(slideX, slideY, slideZ);
    }

    /// <summary>
    /// No zero-length check. Its caller in HandleDeathCollision reaches it only with a non-zero
    /// delta.
    /// </summary>
    private static Vector3f Normalized(Vector3f v)
    {
        X87Single inverse = (X87Single)1d / X87Single.Sqrt((X87Single)v.X * (X87Single)v.X + (X87Single)v.Y * (X87Single)v.Y + (X87Single)v.Z * (X87Single)v.Z);
        return new Vector3f(
            ((X87Single)v.X * inverse).F,
            ((X87Single)v.Y * inverse).F,
            ((X87Single)v.Z * inverse).F);
    }

    /// <summary>
    /// Gives -1 without a model, which BonePosition turns into the feet.
    /// </summary>
    private int BoneIndex(string bone)
    {
        var model = Model;
        return model == null ? -1 : Igi2BoneBranches.IndexOf(model.BoneNames, bone);
    }

    public Vector3d DetectablePosition => Position;

    public float DetectableRadius => ModelRadius;

    float? FentaTec.Game.Ai.IAiDetectable.VisibilityFactor => DetectionVisibility;

    protected virtual float DetectionVisibility => 1f;

    protected virtual bool IsDetectionActive => true;

    public bool IsGone => false;

    /// <summary>
    /// The eyes the body is seen at, by how it is standing.
    /// </summary>
    public Vector3d OriginalViewPosition
    {
        // Eye heights match EyesAt: 4096 crouching, 1228.8 lying, 6922.24 otherwise.
        get
        {
            Vector3d feet = Position;
            double eyes = Pose switch
            {
                Igi2HumanPose.Crouching => 4096d,
                Igi2HumanPose.LyingFlat => 1228.800048828125,
                _ => 6922.240234375,
            };
            return new Vector3d(feet.X, feet.Y, ((X87Single)feet.Z + (X87Single)eyes).Value);
        }
    }

    /// <summary>
    /// The AI-facing view of this character: where it is seen from, where it is aimed
    /// at, its team, and whether it is alive and active.
    /// </summary>
    public FentaTec.Game.Ai.AiDetectionInfo DetectionInfo()
    {
        // For a standing body at Z 0, the eyes are at 6922.24 and the target at 409.6, so the
        // shoot point sits halfway at 3665.92.
        var observe = OriginalViewPosition;
        var body = Position;
        var target = new Vector3d(body.X, body.Y, ((X87Single)body.Z + (X87Single)DetectionFeetLift).Value);
        var shoot = new Vector3d(
            (((X87Single)observe.X + (X87Single)target.X) * (X87Single)0.5).Value,
            (((X87Single)observe.Y + (X87Single)target.Y) * (X87Single)0.5).Value,
            (((X87Single)observe.Z + (X87Single)target.Z) * (X87Single)0.5).Value);
        return new FentaTec.Game.Ai.AiDetectionInfo(
            FentaTec.Game.Ai.AiDetectableKind.Human, observe, shoot, target, Team,
            !IsDead, IsDetectionActive);
    }

    /// <summary>
    /// Places the view at the eyes with the view's angles, shaken and leaned, and
    /// syncs the weapon object to the same eye. <paramref name="updateAnimation"/>
    /// steps the weapon's own clip too.
    /// </summary>
    public void UpdateViewBody(bool updateAnimation = true)
    {
        var view = View;
        // The view adds its own pitch and yaw to the body's angles. Roll starts at zero and only
        // shake gives it any.
        float alpha = ((X87Single)Alpha + (X87Single)view.Pitch).F;
        float beta = 0f;
        float gamma = ((X87Single)Gamma + (X87Single)view.Yaw).F;

        if (view.ShakeFactor != 0f)
        {
            // Three separate draws, one per angle, in this order on the shared random stream.
            alpha = (Shake(view.ShakeAngle, view.ShakeFactor) + (X87Single)alpha).F;
            beta = Shake(view.ShakeAngle, view.ShakeFactor).F;
            gamma = (Shake(view.ShakeAngle, view.ShakeFactor) + (X87Single)gamma).F;
        }

        float[] o = EngineEuler.Rotation(alpha, beta, gamma);
        view.Orientation = new Matrix3f(o[0], o[1], o[2], o[3], o[4], o[5], o[6], o[7], o[8]);

        // The eyes come from the feet and the stance, not from the posed head bone.
        var eyes = EyesAt(Position, Pose);

        X87Single offsetX = (X87Single)view.PeekOffset.X;
        X87Single offsetY = (X87Single)view.PeekOffset.Y;
        X87Single offsetZ = (X87Single)view.PeekOffset.Z;
        float objectDip = 0f;
        if (view.ShakeFactor != 0f)
        {
            // Shake moves the eyes on X and Z only. The factor is run down after this tick's
            // draws, so they use the factor as it was.
            offsetX += Shake(view.ShakeRange, view.ShakeFactor);
            offsetZ += Shake(view.ShakeRange, view.ShakeFactor);
            RunDownShake(view);
        }
        if (view.ImpactOffset != 0f)
        {
            // The impact adds ImpactOffset × sin(angle) to the eye height, rising and falling back
            // as the angle sweeps through half a turn.
            double swing = Math.Sin((double)view.ImpactAngle);
            offsetZ += (X87Single)view.ImpactOffset * (X87Single)swing;
            objectDip = ((X87Single)view.ImpactOffset * (X87Single)ObjectImpactShare * (X87Single)swing).F;

            // The impact swings through half a turn and then stops.
            X87Single angle = (X87Single)view.ImpactAngle + (X87Single)ImpactSwing;
            view.ImpactAngle = angle.F;
            if (angle.Value >= HalfTurn) view.ImpactOffset = 0f;
        }

        // The lean trace runs only when some offset is non-zero, so a still view costs no trace.
        if (offsetX.Value != 0d || offsetY.Value != 0d || offsetZ.Value != 0d)
            eyes = Lean(eyes, o, offsetX, offsetY, offsetZ.F);

        view.Position = eyes;

        // Without a registered object the weapon only takes the impact dip.
        var weaponOffset = new Vector3f(0f, 0f, objectDip);
        if (view.IsObjectRegistered)
            weaponOffset = Retract(view, eyes, o, objectDip);

        // The view's object is stepped on every call. Placement and clip stepping follow only
        // while an object is registered.
        view.StepObject();

        if (!view.IsObjectRegistered) return;

        // The weapon's own pitch and yaw are built as a rotation and then carried into the view's
        // frame.
        var n = EngineEuler.Rotation(view.ObjectPitch, 0f, view.ObjectYaw);
        var frame = ObjectFrame(o, n);

        if (updateAnimation)
        {
            var weaponAnim = view.ObjectAnimation;
            weaponAnim.Step(weaponAnim.Time + weaponAnim.TimeStep);
        }

        view.PlaceObject(new Vector3d(
            ((X87Single)weaponOffset.X + (X87Single)eyes.X).Value,
            ((X87Single)weaponOffset.Y + (X87Single)eyes.Y).Value,
            ((X87Single)weaponOffset.Z + (X87Single)eyes.Z).Value), frame);
    }

    /// <summary>
    /// How far back along the view line the weapon is held off a wall in front of the
    /// eyes, eased towards its target each tick.
    /// </summary>
    private Vector3f Retract(Igi2HumanView view, Vector3d eyes, float[] o, float objectDip)
    {
        // The terms multiplied by zero vanish, so this is ObjectReach along the view's forward
        // column.
        X87Single aheadX = ((X87Single)o[0] + (X87Single)o[2]) * (X87Single)0d + (X87Single)o[1] * (X87Single)ObjectReach;
        X87Single aheadY = ((X87Single)o[5] + (X87Single)o[3]) * (X87Single)0d + (X87Single)o[4] * (X87Single)ObjectReach;
        X87Single aheadZ = ((X87Single)o[8] + (X87Single)o[6]) * (X87Single)0d + (X87Single)o[7] * (X87Single)ObjectReach;

        _objectTrace.Starts[0] = eyes;
        _objectTrace.Ends[0] = new Vector3d(
            (aheadX + (X87Single)eyes.X).Value,
            (aheadY + (X87Single)eyes.Y).Value,
            (aheadZ + (X87Single)eyes.Z).Value);
        _objectTrace.Evaluator = this;

        Surroundings.Collision.TraceLines(_objectTrace, uint.MaxValue);
        var hit = _objectTrace.Intersections[0];

        // A wall at hit distance 1500 gives an ideal of -548, pulling the weapon back along the
        // view line. No wall gives 0.
        view.RetractIdeal = hit.IsHit
            ? (-((X87Single)ObjectReach - (X87Single)hit.Distance)).F : 0f;

        // The release step applies only once the ideal is exactly zero. Any wall ahead uses the
        // faster follow step.
        float step = view.RetractIdeal == 0f ? RetractRelease : RetractFollow;

        // The real retraction moves towards the ideal by one step per tick without overshooting:
        // from 0 towards -548 it goes -113.8, -227.6, and arrives on the fifth tick.
        if (view.RetractReal < view.RetractIdeal)
        {
            float up = ((X87Single)view.RetractReal + (X87Single)step).F;
            view.RetractReal = up > view.RetractIdeal ? view.RetractIdeal : up;
        }
        else if (view.RetractReal > view.RetractIdeal)
        {
            float down = ((X87Single)view.RetractReal - (X87Single)step).F;
            view.RetractReal = down < view.RetractIdeal ? view.RetractIdeal : down;
        }

        X87Single distance = (X87Single)view.RetractReal;
        // The weapon offset is RetractReal along the forward column. The dip is then added to Z.
        float dx = (((X87Single)o[0] + (X87Single)o[2]) * (X87Single)0d + distance * (X87Single)o[1]).F;
        float dy = (((X87Single)o[5] + (X87Single)o[3]) * (X87Single)0d + distance * (X87Single)o[4]).F;
        float dz = (((X87Single)o[8] + (X87Single)o[6]) * (X87Single)0d + distance * (X87Single)o[7]).F;

        return new Vector3f(dx, dy, ((X87Single)dz + (X87Single)objectDip).F);
    }

    /// <summary>
    /// The weapon object's own frame: <paramref name="n"/>'s rotation carried into the
    /// view's <paramref name="o"/>.
    /// </summary>
    private static Matrix3f ObjectFrame(float[] o, float[] n)
    {
        // Cell(row, column) is the row of o times the column of n, so the result is o·n.
        float Cell(int row, int column) =>
            ((X87Single)n[6 + column] * (X87Single)o[row * 3 + 2]
                + (X87Single)n[3 + column] * (X87Single)o[row * 3 + 1]
                + (X87Single)n[column] * (X87Single)o[row * 3]).F;

        return new Matrix3f(
            Cell(0, 0), Cell(0, 1), Cell(0, 2),
            Cell(1, 0), Cell(1, 1), Cell(1, 2),
            Cell(2, 0), Cell(2, 1), Cell(2, 2));
    }

    /// <summary>
    /// Where a character's eyes are, given where its feet are and how it is standing.
    /// </summary>
    public static Vector3d EyesAt(Vector3d feet, Igi2HumanPose pose)
    {
        // Eye height above the feet for each stance. Any stance other than crouching or lying uses
        // the standing height.
        float height = pose switch
        {
            Igi2HumanPose.Crouching => 4096f,
            Igi2HumanPose.LyingFlat => 1228.8f,
            _ => 6922.24f,
        };
        return new Vector3d(feet.X, feet.Y, ((X87Single)feet.Z + (X87Single)height).Value);
    }

    /// <summary>
    /// A random value on ±<paramref name="size"/> × <paramref name="factor"/>.
    /// </summary>
    private X87Single Shake(float size, float factor)
    {
        // For a draw r the result is (2r − 1) × size × factor: r = 0.75 gives half of size ×
        // factor.
        X87Single draw = (X87Single)Random.NextDouble();
        return (draw - (X87Single)0.5 + draw - (X87Single)0.5) * (X87Single)size * (X87Single)factor;
    }

    /// <summary>
    /// Eases the shake off — towards zero whichever sign it is, without passing it.
    /// </summary>
    private static void RunDownShake(Igi2HumanView view)
    {
        // Moves the factor towards zero by ShakeTime and clamps at zero, so it never changes sign.
        if (view.ShakeFactor < 0f)
        {
            X87Single rise = (X87Single)view.ShakeTime + (X87Single)view.ShakeFactor;
            view.ShakeFactor = rise.Value > 0d ? 0f : rise.F;
        }
        else if (view.ShakeFactor > 0f)
        {
            X87Single fall = (X87Single)view.ShakeFactor - (X87Single)view.ShakeTime;
            view.ShakeFactor = fall.Value < 0d ? 0f : fall.F;
        }
    }

    /// <summary>
    /// Swings the eyes off along the view's own axes, and stops them short of
    /// whatever wall is there instead of letting them through.
    /// </summary>
    private Vector3d Lean(Vector3d eyes, float[] o, X87Single leanX, X87Single leanY, float leanZ)
    {
        // The X and Y lean are turned by the view's first two columns. The Z lean is added
        // straight to the world height.
        float x = (leanY * (X87Single)o[1] + leanX * (X87Single)o[0] + (X87Single)o[2] * (X87Single)0d).F;
        X87Single y = leanY * (X87Single)o[4] + leanX * (X87Single)o[3] + (X87Single)o[5] * (X87Single)0d;

        var ideal = new Vector3d(
            ((X87Single)x + (X87Single)eyes.X).Value,
            (y + (X87Single)eyes.Y).Value,
            ((X87Single)leanZ + (X87Single)eyes.Z).Value);

        // The trace runs from the unleaned eyes to the wanted point, so a wall between them stops
        // the lean.
        _eyeTrace.Starts[0] = eyes;
        _eyeTrace.Ends[0] = ideal;
        _eyeTrace.Evaluator = this;
        Surroundings.Collision.TraceLines(_eyeTrace, uint.MaxValue);

        var hit = _eyeTrace.Intersections[0];
        if (!hit.IsHit) return ideal;

        X87Single tx = (X87Single)hit.Position.X - (X87Single)eyes.X;
        X87Single ty = (X87Single)hit.Position.Y - (X87Single)eyes.Y;
        X87Single tz = (X87Single)hit.Position.Z - (X87Single)eyes.Z;
        X87Single d = X87Single.Sqrt(ty * ty + tz * tz + tx * tx);
        X87Single scale = (X87Single)1d / d;
        // The eyes stop ViewWallClearance short of the hit along the line, but never behind the
        // start: a hit 300 away moves them 95.2.
        X87Single distance = d - (X87Single)ViewWallClearance;
        if (distance.Value < 0d) distance = (X87Single)0d;

        return new Vector3d(
            (scale * tx * distance + (X87Single)eyes.X).Value,
            (ty * scale * distance + (X87Single)eyes.Y).Value,
            (scale * tz * distance + (X87Single)eyes.Z).Value);
    }

    /// <summary>
    /// Where the footstep sequence stands.
    /// </summary>
    public int FeetSoundIndex { get; set; }

    /// <summary>
    /// Answers an animation trigger that belongs to the human: a clip's own sound, the
    /// footstep or the bodyfall.
    /// </summary>
    protected bool TriggerHumanType(
        in FentaTec.Formats.Animation.Igi2AnimationTrigger trigger,
        Igi2AnimTriggers triggers)
    {
        // A clip's own sound trigger is tried first. Only when that does not answer is the human's
        // own type tried.
        if (TriggerAnimSound(in trigger, triggers)) return true;
        return TriggerOwnType(in trigger, triggers);
    }

    /// <summary>A sound effect of the clip's own.</summary>
    protected bool TriggerAnimSound(
        in FentaTec.Formats.Animation.Igi2AnimationTrigger trigger,
        Igi2AnimTriggers triggers)
    {
        // The trigger must be known, answered by the AnimSound task type, and carry at least one
        // parameter. Otherwise it is left for others.
        if (triggers == null
            || !triggers.TryGet(trigger.TriggerId, out var type)
            || !triggers.IsAnsweredBy(type, AnimSoundTriggerTaskType)
            || type.Parameters.Count == 0) return false;

        // Parameter 0 is a quoted string.
        var name = type.Parameters[0].ToString().Trim('"');
        if (name.Length > 0)
        {
            // A level-wide sound, where parameter 1 is not zero.
            bool levelWide = type.Parameters.Count > 1 && type.Parameters[1].Integer != 0;
            if (levelWide)
                Surroundings.PlaySound(name);
            else
                Surroundings.PlaySoundAt(name, Position);
        }
        // The trigger counts as answered even when the name is empty and nothing plays.
        return true;
    }

    private bool TriggerOwnType(
        in FentaTec.Formats.Animation.Igi2AnimationTrigger trigger,
        Igi2AnimTriggers triggers)
    {
        if (triggers == null ||
            !triggers.TryGet(trigger.TriggerId, out var type) ||
            !triggers.IsAnsweredBy(type, HumanTriggerTaskType)) return false;

        // Only triggers 13 (body fall) and 1010 (footstep) are handled. Any other trigger answered
        // by the Human type throws.
        switch (trigger.TriggerId)
        {
            case 13: DeadBodySound(); break;
            case 1010: FeetSound(); break;
            default:
                throw new FentaTec.Core.Diagnostics.EngineFatalException(
                    $"Unknown animtrigger for human: {trigger.TriggerId}");
        }
        return true;
    }

    private void FeetSound()
    {
        // A body with no ground under it, or a dead one, makes no footstep.
        if (!GroundIntersection.IsHit || IsDead) return;

        int slot = FeetSoundIndex;
        // The slot walks FeetSoundSequence, so consecutive steps pick varied sound indices.
        int index = FentaTec.Game.World.FootstepSounds.NextSlot(FeetSoundSequence, ref slot);
        FeetSoundIndex = slot;
        var position = GroundIntersection.Position;
        if (WaterDepth > 0f)
        {
            // A splash, and a wade graded by how deep the body is standing.
            Surroundings.PlaySoundAt(WaterFootSteps[index], position);
            float volume = ((X87Single)WaterDepth * (X87Single)WadeVolumePerUnit).F;
            // The volume is clamped to [0,1] before being passed on.
            volume = volume < 0f ? 0f : volume > 1f ? 1f : volume;
            Surroundings.PlaySoundAt(WaterWades[index & 1], position)?.SetVolumes(-1f, volume);
            return;
        }

        // When turning on the spot or standing on ground with no material, nothing plays, though
        // the sequence has already advanced.
        if (IsTurningOnTheSpot || GroundMaterial() is not { } material) return;

        var sounds = IsRunning ? material.RunSounds : material.WalkSounds;
        // Guards against a material with fewer sounds than the sequence's index.
        if ((uint)index < (uint)sounds.Count)
        {
            var step = Surroundings.PlaySoundAt(sounds[index], position);

            // A crouched step is quieter.
            if (step != null && Pose == Igi2HumanPose.Crouching)
                step.SetVolumes(-1f, 0.5f);
        }
    }

    private void DeadBodySound()
    {
        // The body-fall cycle runs 0, 1, 2, then back to 0. It advances even when the material has
        // too few sounds to play.
        if (!GroundIntersection.IsHit || GroundMaterial() is not { } material) return;

        int index = DeadBodySounds.Next;
        if ((uint)index < (uint)material.DeadBodyLandSounds.Count)
            Surroundings.PlaySoundAt(material.DeadBodyLandSounds[index], GroundIntersection.Position);
        DeadBodySounds.Next = (index + 1) % 3;
    }

    /// <summary>Whether this body is turning where it stands.</summary>
    protected virtual bool IsTurningOnTheSpot => false;

    /// <summary>The surface the body is standing on, if the ground has one.</summary>
    private FentaTec.Game.Igi2.World.Igi2GameMaterial? GroundMaterial()
    {
        // Null when the ground hit has no entry material.
        return GroundIntersection.EnterMaterial is int entered
            ? Surroundings.Material(entered) : null;
    }

    public Vector3d Position { get; set; }

    /// <summary>
    /// The collider the body stands on.
    /// </summary>
    public IWorldCollider? GroundCollider { get; private set; }

    /// <summary>
    /// How much higher than the feet the ground test starts its downward sweep.
    /// </summary>
    public float GroundCheckZOffset { get; set; }

    /// <summary>
    /// How much higher than the feet the body's collision starts.
    /// </summary>
    public float CollisionZOffset { get; set; }

    /// <summary>
    /// The slope of the body's last step over the ground, in radians.
    /// </summary>
    public float GroundAngle { get; private set; }

    /// <summary>
    /// The speed a steep slope would slide the body at.
    /// </summary>
    public Vector3f IdealSlidingSpeed { get; set; }

    public bool IsUpdatePlatformPos { get; set; }

    public bool IsPlatformMoving { get; set; }

    /// <summary>The footing a navigation graph gives the body, if any.</summary>
    protected virtual IIgi2GraphFooting? GraphFooting => null;

    /// <summary>
    /// Whether the body falls back to sweeping for the ground where its graph has no
    /// footing.
    /// </summary>
    public bool CastsForGroundOffGraph { get; set; }

    /// <summary>
    /// Where the platform the body stands on is, if it stands on one.
    /// </summary>
    public bool TryGetGroundObjectPosition(out Vector3d position)
    {
        // Only a rigid object the body was seated on reports its position.
        if (IsGroundRigidObject && GroundCollider is Igi2RigidObject obj)
        {
            position = obj.Position;
            return true;
        }

        position = default;
        return false;
    }

    /// <summary>
    /// Steps clear of whatever the body was standing on.
    /// </summary>
    public void LeaveGround()
    {
        // The collider is dropped and the ground hit marked missing, so the next Move neither
        // carries the body nor treats it as grounded.
        DropGround();
        GroundIntersection.IsHit = false;
    }

    /// <summary>
    /// Finds the ground and the roof around where the body is going, and seats it on
    /// the ground when its feet are close enough.
    /// </summary>
    public void GroundCollision(Vector3d from, ref Vector3d to, float tolerance)
    {
        // A living body with a navigation graph takes its footing from the graph. It falls through
        // to the sweep only when the graph has no footing here and CastsForGroundOffGraph is set.
        // Dead bodies always sweep.
        if (!IsDead && GraphFooting is { } brain &&
            (GraphGroundCollision(brain, from, ref to) || !CastsForGroundOffGraph)) return;

        GroundIntersection.Clear();
        DistanceToGround = 1.073741824e+09;

        // The ground sweep starts GroundCheckZOffset above the target point. The roof sweep starts
        // at the target itself.
        var origin = new Vector3d(to.X, to.Y, ((X87Single)GroundCheckZOffset + (X87Single)to.Z).Value);

        _footing.Starts[0] = origin;
        _footing.Starts[1] = to;
        Surroundings.Collision.NextZ(_footing, new[] { GroundReach, RoofReach }, uint.MaxValue);

        var ground = _footing.Intersections[0];
        var roof = _footing.Intersections[1];
        // Only a downward-facing roof hit counts. Without one, DistanceToRoof keeps its previous
        // value.
        if (roof.IsHit && roof.Normal.Z < 0f)
        {
            DistanceToRoof = roof.Distance;
            if (roof.Distance < LowRoofHeight) Locomotion.Flags |= LowRoofSignal;
        }

        // When nothing is found below, an upward sweep looks for ground the feet have sunk under.
        // An upward hit on a downward-facing surface is a ceiling and is discarded.
        if (!ground.IsHit)
        {
            _buried.Starts[0] = origin;
            Surroundings.Collision.NextZ(_buried, new[] { BuriedReach }, uint.MaxValue);
            ground = _buried.Intersections[0];
            if (ground.IsHit && ground.Normal.Z < 0f) ground.IsHit = false;
        }

        // The feet are seated only if the hit is close enough. Otherwise the grounded bit and the
        // collider are both dropped.
        if (ground.IsHit && Stands(ground, ref to, tolerance))
            Settle(ground, from, ref to);
        else
        {
            // Nothing under the body, or its feet have passed its tolerance.
            Locomotion.Flags &= ~GroundedSignal;
            DropGround();
        }

        // Copied even on a miss, so GroundIntersection.IsHit then reads false.
        GroundIntersection.CopyFrom(ground);
        PlaceShadow(ground);
    }

    private void PlaceShadow(WorldIntersection ground)
    {
        if (ground.IsHit)
            Shadow.Place(ground.Position, ground.Normal, (float)DistanceToGround);
        else
            Shadow.Lose();
    }

    /// <summary>
    /// Settles a character whose footing comes from its navigation graph.
    /// </summary>
    private bool GraphGroundCollision(
        IIgi2GraphFooting brain, Vector3d from, ref Vector3d to)
    {
        var foothold = _graphFooting;
        foothold.Clear();
        bool mapped = brain.TryGetFooting(from, foothold, out var lightmap);

        // False hands the body back to the sweep in GroundCollision.
        if (!mapped && CastsForGroundOffGraph) return false;

        GroundIntersection.Clear();
        // An unmapped footing leaves the distance at zero.
        DistanceToGround = 0d;
        if (mapped)
        {
            Lightmap = lightmap;
            DistanceToGround = ((X87Single)to.Z - (X87Single)foothold.Position.Z).Value;
        }

        Settle(foothold, from, ref to);
        GroundIntersection.CopyFrom(foothold);
        if (mapped)
        {
            // A footing with no normal casts the shadow straight down.
            var normal = foothold.Normal.Z != 0f || foothold.Normal.X != 0f || foothold.Normal.Y != 0f
                ? foothold.Normal : new Vector3f(0f, 0f, 1f);
            Shadow.Place(foothold.Position, normal, (float)DistanceToGround);
        }
        else
            Shadow.Lose();

        return true;
    }

    /// <summary>
    /// Whether the body counts as standing on this hit, close enough to its feet, and
    /// reads the struck collider's material and light just under the foothold.
    /// </summary>
    private bool Stands(WorldIntersection ground, ref Vector3d to, float tolerance)
    {
        // The material probe tests only the struck collider, which may set the ground's material
        // and blends in its light.
        var collider = ground.HitObject;
        if (collider != null)
        {
            var above = new Vector3d(
                ground.Position.X, ground.Position.Y,
                ((X87Single)ground.Position.Z + (X87Single)MaterialProbeAbove).Value);
            _material.Starts[0] = above;
            _material.Ends[0] = new Vector3d(
                above.X, above.Y, ((X87Single)above.Z - (X87Single)MaterialProbeDepth).Value);

            var probe = _material.Intersections[0];
            probe.IsHit = false;
            probe.HitObject = null;

            // The collider only, never the scene's geometry.
            collider.NextZ(_material);

            if (probe.IsHit)
            {
                ground.EnterMaterial = probe.EnterMaterial;
                // The lightmap moves halfway to the probe's light: 0.2 towards 1.0 gives 0.6.
                Lightmap = (((X87Single)probe.Light - (X87Single)Lightmap) * (X87Single)0.5f + (X87Single)Lightmap).F;
            }
        }

        // The feet's height above the hit. With the default 819.2, feet 500 above stand and feet
        // 1000 above do not. A negative clearance, where the feet are below the hit, always
        // stands.
        double clearance = ((X87Single)to.Z - (X87Single)ground.Position.Z).Value;

        DistanceToGround = clearance;
        return clearance <= tolerance;
    }

    private void Settle(WorldIntersection ground, Vector3d from, ref Vector3d to)
    {
        // A hit from below the ground is turned around to face the body.
        if (ground.Normal.Z < 0f) { ground.Normal = -ground.Normal; ground.LocalNormal = -ground.LocalNormal; }

        Locomotion.Flags |= GroundedSignal;

        // A living body seats on the ground; a dead one is only ever lifted onto it.
        if (!IsDead || ground.Position.Z > Position.Z)
            to = new Vector3d(to.X, to.Y, ground.Position.Z);

        if (ground.HitObject is { } standing)
            SetGround(standing);
        else
            DropGround();

        // The slope is taken from this tick's travel. With 300 horizontal and 400 up, the
        // hypotenuse is 500, asin gives 0.927 rad and the factor about 0.59. No horizontal travel
        // gives a slope of 0.
        X87Single travelledX = (X87Single)to.X - (X87Single)from.X;
        X87Single travelledY = (X87Single)to.Y - (X87Single)from.Y;
        double angle = 0d;
        if (travelledX.Value != 0d || travelledY.Value != 0d)
        {
            X87Single horizontal = X87Single.Sqrt(travelledX * travelledX + travelledY * travelledY);
            X87Single vertical = (X87Single)to.Z - (X87Single)from.Z;
            X87Single hyp = X87Single.Sqrt(vertical * vertical + horizontal * horizontal);
            angle = Asin((vertical / hyp).Value);
        }

        GroundAngle = ((X87Single)angle).F;
        GroundAngleFactor = ((X87Single)angle * (X87Single)QuarterTurnsPerRadian).F;
    }

    private static double Asin(double value)
    {
        // The input is clamped to [-1,1] so the square root never sees a negative value.
        double clamped = value < -1d ? -1d : value <= 1d ? value : 1d;
        return Math.Atan2(clamped, Math.Sqrt((1d + clamped) * (1d - clamped)));
    }

    private void SetGround(IWorldCollider ground)
    {
        // Standing on the same collider again changes nothing, so the platform flags are not
        // re-armed every tick.
        if (ReferenceEquals(ground, GroundCollider)) return;

        GroundCollider = ground;
        IsGroundRigidObject = false;
        if (ground is Igi2RigidObject)
        {
            // A newly entered rigid object arms IsUpdatePlatformPos, so the next
            // UpdatePlatformPosition records where the body stands on it.
            IsGroundRigidObject = true;
            IsUpdatePlatformPos = true;
            IsPlatformMoving = true;
        }
    }

    protected void DropGround()
    {
        if (GroundCollider == null) return;
        GroundCollider = null;
        IsGroundRigidObject = false;
    }

    /// <summary>
    /// Where the weapon sits in the body's hand and how it is turned, or a point above
    /// the feet where the clip carries no weapon.
    /// </summary>
    public (Vector3d, Matrix3f) WeaponPlacement()
    {
        // Without a pose, a weapon attachment at this clip time, or a valid bone, the weapon sits
        // 4096 above the feet, turned like the body.
        var body = BodyPose();
        int bone = default;
        Vector3f offset = default;
        Matrix3f frame = default;
        if (body is not null)
        {
            var clip = body.AttachClip;
            if (clip is not null
                && FentaTec.Formats.Animation.Igi2AttachedParts.TryFind(clip, body.AttachTime, "weapon", out bone, out offset, out frame)
                && (uint)bone < (uint)body.Pose.BoneCount)
            {
                return FentaTec.Formats.Animation.Igi2AttachedParts.Place(
                    Position, Orientation, body.Pose.Positions[bone], body.Pose.Rotations[bone], offset, frame);
            }
        }
        return (new Vector3d(Position.X, Position.Y, ((X87Single)Position.Z + (X87Single)4096d).Value), Orientation);
    }

    public Vector3d HeldRootPosition()
    {
        var o = Orientation;
        var root = RootTranslation;
        // The same sum as RootPosition.
        float z = ((X87Single)o.M32 * (X87Single)root.Y + (X87Single)o.M31 * (X87Single)root.X + (X87Single)o.M33 * (X87Single)root.Z).F;
        X87Single y = (X87Single)o.M22 * (X87Single)root.Y + (X87Single)o.M21 * (X87Single)root.X + (X87Single)o.M23 * (X87Single)root.Z;
        X87Single x = (X87Single)o.M12 * (X87Single)root.Y + (X87Single)o.M11 * (X87Single)root.X + (X87Single)o.M13 * (X87Single)root.Z + (X87Single)Position.X;
        return new Vector3d(x.Value, (y + (X87Single)Position.Y).Value, ((X87Single)z + (X87Single)Position.Z).Value);
    }

    public int NextHitSoundTick { get; set; }

    /// <summary>
    /// Plays one of the given hit sounds, no sooner than a random wait after the last.
    /// </summary>
    public void PlayHitSound(IReadOnlyList<string> sounds)
    {
        ArgumentNullException.ThrowIfNull(sounds);
        // Within the wait after the last hit sound, new hit sounds are dropped.
        if (Ticks < NextHitSoundTick) return;

        HitSound?.Delete();
        HitSound = null;
        // The wait is r × -30 ticks, so NextHitSoundTick lands 30 to 60 ticks ahead: r = 0.5 gives
        // 45.
        X87Single wait = (X87Single)Random.NextDouble() * (X87Single)(-30d);
        NextHitSoundTick = Ticks - X87Single.ToInt32(wait) + 30;
        uint pick = Random.NextRaw();
        HitSound = Surroundings.StartSound(sounds[(int)(pick % (uint)sounds.Count)]);
    }

    /// <summary>
    /// Keeps the body from stepping into another living human.
    /// </summary>
    public void HumanCollision(Vector3d start, ref Vector3d to, out Vector3f speed)
    {
        // Each living other human within HumanBlockHeight vertically and HumanBlockRadius across
        // is checked. A move that ends nearer to it than the start was is cancelled on X and Y; Z
        // is kept. Moving away is allowed.
        foreach (Igi2Human other in Surroundings.Humans)
        {
            if (other.IsDead || ReferenceEquals(other, this)) continue;

            X87Single height = X87Single.Abs((X87Single)to.Z - (X87Single)other.Position.Z);
            if (!(height.Value < HumanBlockHeight)) continue;

            X87Single dy = (X87Single)to.Y - (X87Single)other.Position.Y;
            X87Single dx = (X87Single)to.X - (X87Single)other.Position.X;
            X87Single gap = X87Single.Sqrt(dy * dy + dx * dx);
            if (!(gap.Value < HumanBlockRadius)) continue;

            X87Single fromY = (X87Single)start.Y - (X87Single)other.Position.Y;
            X87Single fromX = (X87Single)start.X - (X87Single)other.Position.X;
            if (gap.Value < X87Single.Sqrt(fromY * fromY + fromX * fromX).Value)
            {
                to = new Vector3d(start.X, start.Y, to.Z);
                OnBlockedByHuman();
            }
        }

        // The speed returned is the move as finally allowed, including any cancellation.
        speed = new Vector3f(
            ((X87Single)to.X - (X87Single)start.X).F,
            ((X87Single)to.Y - (X87Single)start.Y).F,
            ((X87Single)to.Z - (X87Single)start.Z).F);
    }

    /// <summary>
    /// Hook run each time another human blocks a move; nothing happens here.
    /// </summary>
    protected virtual void OnBlockedByHuman()
    {
    }

    /// <summary>
    /// Steps the body forward along its own frame, laying the move into its delta
    /// translation.
    /// </summary>
    protected void StepOnGround(float speed, float gamma)
    {
        // The step is taken along the forward column of a yaw-only rotation by gamma, then rotated
        // by the body's Orientation. It replaces DeltaTranslation rather than adding to it.
        var o = EngineEuler.Rotation(0f, 0f, gamma);
        X87Single dx = ((X87Single)o[2] + (X87Single)o[0]) * (X87Single)0f + (X87Single)o[1] * (X87Single)speed;
        X87Single dy = ((X87Single)o[5] + (X87Single)o[3]) * (X87Single)0f + (X87Single)o[4] * (X87Single)speed;
        X87Single dz = ((X87Single)o[8] + (X87Single)o[6]) * (X87Single)0f + (X87Single)o[7] * (X87Single)speed;

        var n = Orientation;
        float fx = (dz * (X87Single)n.M13 + dy * (X87Single)n.M12 + dx * (X87Single)n.M11).F;
        float fy = (dz * (X87Single)n.M23 + dy * (X87Single)n.M22 + dx * (X87Single)n.M21).F;
        float fz = (dz * (X87Single)n.M33 + dy * (X87Single)n.M32 + dx * (X87Single)n.M31).F;

        DeltaTranslation = new Vector3f(fx, fy, fz);
    }

    /// <summary>
    /// The amount the body moved on its own this tick.
    /// </summary>
    public Vector3f DeltaTranslation { get; set; }

    /// <summary>
    /// No amount of the state's delta survives into the move this tick.
    /// </summary>
    public bool IsDisableDeltaTranslation { get; set; }

    /// <summary>
    /// How fast the body is sliding down a slope, if it is.
    /// </summary>
    public Vector3f SlidingSpeed { get; set; }

    /// <summary>
    /// The body passes through geometry this tick.
    /// </summary>
    public bool IsDisableCollision { get; set; }

    public bool IsObjectCollision { get; set; }

    /// <summary>
    /// Whether the move stops at another human too.
    /// </summary>
    public bool IsHumanCollision { get; set; }

    /// <summary>
    /// How the body's speed changed this tick.
    /// </summary>
    public Vector3f Acceleration { get; private set; }

    /// <summary>
    /// How far the body moved in the world this tick.
    /// </summary>
    public Vector3f WorldSpeed { get; private set; }

    /// <summary>
    /// Where the body was before it last moved.
    /// </summary>
    public Vector3d WorldPreviousPosition { get; set; }

    public float Gamma { get; set; }

    /// <summary>
    /// The heading the body is turning towards.
    /// </summary>
    public float IdealGamma { get; set; }

    /// <summary>
    /// The body was just put somewhere, so its platform position is already right.
    /// </summary>
    public bool IsPopped { get; set; }

    /// <summary>
    /// How fast the platform under the body moved this tick.
    /// </summary>
    public Vector3f GroundSpeed { get; private set; }

    /// <summary>
    /// Where the body stands relative to the platform's own position.
    /// </summary>
    public Vector3d GroundRelativePosition { get; private set; }

    /// <summary>
    /// One tick's move: carried by the platform and any conveyor, sliding down steep
    /// slopes, the body's own step and what is left of an impact, then collided with
    /// objects, the ground and other humans.
    /// </summary>
    public void Move()
    {
        // The flags are snapshotted. They are written back, without the low-roof bit, before
        // collision, so collision starts from this snapshot.
        uint flags = Locomotion.Flags;
        var speed = Speed;
        var start = Position;
        bool forcePosition = false;
        bool forceOrientation = false;
        // The platform carries the start point first, so every later part of the move is relative
        // to where the platform has taken the body.
        UpdatePlatformMovement(ref start, true, true);

        X87Single moveX = (X87Single)speed.X;
        float moveY = speed.Y;
        float moveZ = speed.Z;
        var ground = GroundCollider;
        // A conveyor push is added to the speed. Any non-zero push protects the body from fall
        // damage; a zero push clears that protection.
        if (ground != null && Surroundings.PushOnConveyor(ground, GroundIntersection) is { } push)
        {
            moveX = (X87Single)push.X + (X87Single)speed.X;
            moveY = ((X87Single)push.Y + (X87Single)moveY).F;
            moveZ = ((X87Single)push.Z + (X87Single)moveZ).F;
            IsProtectedFromFallDamage = push.X != 0f || push.Y != 0f || push.Z != 0f;
        }

        IdealSlidingSpeed = default;
        if (GroundIntersection.IsHit && (flags & GroundedSignal) != 0u)
        {
            var normal = GroundIntersection.Normal;
            // The body's own step is scaled by sin(normal Z × π/2): flat ground keeps it whole,
            // and a normal Z of 0.5 keeps about 0.71 of it.
            X87Single grip = X87Single.Sin((X87Single)normal.Z * (X87Single)QuarterTurn);
            var delta = DeltaTranslation;
            DeltaTranslation = new Vector3f(
                (grip * (X87Single)delta.X).F,
                (grip * (X87Single)delta.Y).F,
                (grip * (X87Single)delta.Z).F);
            if (normal.Z < SlideSlope)
            {
                // The downward slide is (nz² − 1) × 2275, clamped to [-409.6, 0]. A normal Z of
                // 0.5 gives -1706, which is clamped to -409.6. Horizontally the slide is nz × n ×
                // 2275.
                X87Single fall = ((X87Single)normal.Z * (X87Single)normal.Z - (X87Single)1f) * (X87Single)SlideSpeed;
                X87Single down = fall.Value < SlideFloor ? (X87Single)SlideFloor
                    : !(0d < fall.Value) ? fall : (X87Single)0f;
                IdealSlidingSpeed = new Vector3f(
                    ((X87Single)normal.Z * (X87Single)normal.X * (X87Single)SlideSpeed).F,
                    ((X87Single)normal.Z * (X87Single)normal.Y * (X87Single)SlideSpeed).F,
                    down.F);
            }
        }

        var ideal = IdealSlidingSpeed;
        var sliding = SlidingSpeed;
        // The sliding speed closes 10% of its gap to the ideal each tick. Off a slope the ideal is
        // zero, so the slide fades out.
        X87Single slideX = ((X87Single)ideal.X - (X87Single)sliding.X) * (X87Single)SlideEase + (X87Single)sliding.X;
        float slideY = (((X87Single)ideal.Y - (X87Single)sliding.Y) * (X87Single)SlideEase + (X87Single)sliding.Y).F;
        float slideZ = (((X87Single)ideal.Z - (X87Single)sliding.Z) * (X87Single)SlideEase + (X87Single)sliding.Z).F;
        SlidingSpeed = new Vector3f(slideX.F, slideY, slideZ);

        // A non-zero step of the body's own forces the platform-relative position and orientation
        // to be recorded this tick. The delta is then spent.
        if (!IsDisableDeltaTranslation)
        {
            var delta = DeltaTranslation;
            moveX += (X87Single)delta.X;
            moveY = ((X87Single)moveY + (X87Single)delta.Y).F;
            moveZ = ((X87Single)moveZ + (X87Single)delta.Z).F;
            if (moveX.Value != 0d || moveY != 0f || moveZ != 0f)
            {
                forcePosition = true;
                forceOrientation = true;
            }
            DeltaTranslation = default;
        }
        moveY = ((X87Single)slideY + (X87Single)moveY).F;
        moveZ = ((X87Single)slideZ + (X87Single)moveZ).F;

        var impact = ImpactSpeed;
        // The impact is decayed before use, so this tick already moves by 0.9 of the stored value.
        X87Single impactX = (X87Single)impact.X * (X87Single)ImpactDecay;
        float impactY = ((X87Single)impact.Y * (X87Single)ImpactDecay).F;
        float impactZ = ((X87Single)impact.Z * (X87Single)ImpactDecay).F;
        ImpactSpeed = new Vector3f(impactX.F, impactY, impactZ);

        var total = new Vector3f(
            (impactX + slideX + moveX).F,
            ((X87Single)impactY + (X87Single)moveY).F,
            ((X87Single)impactZ + (X87Single)moveZ).F);
        AccumulatedSpeed = total;
        // The platform's speed goes only into AccumulatedSpeed. The start point already includes
        // it.
        if (IsGroundRigidObject)
        {
            var carried = GroundSpeed;
            AccumulatedSpeed = new Vector3f(
                ((X87Single)carried.X + (X87Single)total.X).F,
                ((X87Single)carried.Y + (X87Single)total.Y).F,
                ((X87Single)carried.Z + (X87Single)total.Z).F);
        }

        var to = new Vector3d(
            ((X87Single)total.X + (X87Single)start.X).Value,
            ((X87Single)total.Y + (X87Single)start.Y).Value,
            ((X87Single)total.Z + (X87Single)start.Z).Value);
        Locomotion.Flags = flags & ~LowRoofSignal;

        // Object, then ground, then human collision each narrow the target point in turn. Object
        // and human collision also overwrite total with the move they allowed.
        if (!IsDisableCollision)
        {
            if (IsObjectCollision) ObjectCollision(start, ref to, out total);
            if (IsGroundCollision) GroundCollision(start, ref to, GroundTolerance);
            if (IsHumanCollision) HumanCollision(start, ref to, out total);
        }

        // A dead body keeps the collider under it and, until it comes to rest, is tilted and moved
        // by HandleDeathCollision after ground collision has run.
        if (IsDead)
        {
            if (GroundIntersection.HitObject is { } under) SetGround(under);
            if (!IsDeathPositionStabilized)
            {
                InterpolateZAxisToAveragedGroundNormal();
                DeadOrientation = Orientation;
                HandleDeathCollision(start, ref to);
                forcePosition = true;
                forceOrientation = true;
            }
        }
        else
        {
            BoneCollisionDelta = default;
        }

        Position = to;
        var previous = TotalSpeed;
        // Acceleration is this tick's allowed move minus last tick's.
        Acceleration = new Vector3f(
            ((X87Single)total.X - (X87Single)previous.X).F,
            ((X87Single)total.Y - (X87Single)previous.Y).F,
            ((X87Single)total.Z - (X87Single)previous.Z).F);
        TotalSpeed = total;
        UpdatePlatformPosition(forcePosition, forceOrientation);

        var now = Position;
        var before = WorldPreviousPosition;
        // WorldSpeed is measured from the last recorded position, so any pop since then counts as
        // movement.
        WorldSpeed = new Vector3f(
            ((X87Single)now.X - (X87Single)before.X).F,
            ((X87Single)now.Y - (X87Single)before.Y).F,
            ((X87Single)now.Z - (X87Single)before.Z).F);
        WorldPreviousPosition = now;
    }

    /// <summary>
    /// Carries the body with the platform it stands on: its heading turns with the
    /// platform, and its position follows the platform's frame.
    /// </summary>
    public void UpdatePlatformMovement(ref Vector3d position, bool updatePosition, bool updateOrientation)
    {
        // A body that was just popped skips the platform carry once, because its recorded platform
        // position already matches where it is.
        if (IsPopped)
        {
            IsPopped = false;
            return;
        }

        if (!IsGroundRigidObject || GroundCollider is not Igi2RigidObject platform) return;

        float[] rows = platform.Orientation;
        var origin = platform.Position;

        if (updateOrientation)
        {
            // The body's forward heading is read from the platform's rows times the recorded
            // relative orientation. Gamma takes the old ideal and IdealGamma the new heading.
            var relative = _groundRelativeOrientation;
            float forward = ((X87Single)rows[2] * (X87Single)relative[6] + (X87Single)rows[0] * (X87Single)relative[0] + (X87Single)rows[1] * (X87Single)relative[3]).F;
            float sideways = ((X87Single)rows[5] * (X87Single)relative[6] + (X87Single)rows[3] * (X87Single)relative[0] + (X87Single)rows[4] * (X87Single)relative[3]).F;
            float heading = FentaTec.Game.Igi2.World.Igi2Pose.Gamma(forward, sideways);
            Gamma = IdealGamma;
            IdealGamma = heading;
        }

        if (!updatePosition) return;

        var inverse = _groundInverseOriginal;
        // The platform's current rows times the transpose stored at capture give the rotation
        // since then. That rotation is applied to the recorded offset before the current origin is
        // added: an offset of (100,0,0) on a platform turned a quarter about Z becomes (0,100,0).
        X87Single xx = (X87Single)rows[6] * (X87Single)inverse[2] + (X87Single)rows[0] * (X87Single)inverse[0] + (X87Single)rows[3] * (X87Single)inverse[1];
        X87Single xy = (X87Single)rows[7] * (X87Single)inverse[2] + (X87Single)rows[1] * (X87Single)inverse[0] + (X87Single)rows[4] * (X87Single)inverse[1];
        X87Single xz = (X87Single)rows[8] * (X87Single)inverse[2] + (X87Single)rows[2] * (X87Single)inverse[0] + (X87Single)rows[5] * (X87Single)inverse[1];
        float yx = ((X87Single)rows[6] * (X87Single)inverse[5] + (X87Single)rows[0] * (X87Single)inverse[3] + (X87Single)rows[3] * (X87Single)inverse[4]).F;
        float yy = ((X87Single)rows[7] * (X87Single)inverse[5] + (X87Single)rows[1] * (X87Single)inverse[3] + (X87Single)rows[4] * (X87Single)inverse[4]).F;
        float yz = ((X87Single)rows[8] * (X87Single)inverse[5] + (X87Single)rows[2] * (X87Single)inverse[3] + (X87Single)rows[5] * (X87Single)inverse[4]).F;
        float zx = ((X87Single)rows[6] * (X87Single)inverse[8] + (X87Single)rows[0] * (X87Single)inverse[6] + (X87Single)rows[3] * (X87Single)inverse[7]).F;
        float zy = ((X87Single)rows[7] * (X87Single)inverse[8] + (X87Single)rows[1] * (X87Single)inverse[6] + (X87Single)rows[4] * (X87Single)inverse[7]).F;
        float zz = ((X87Single)rows[8] * (X87Single)inverse[8] + (X87Single)rows[2] * (X87Single)inverse[6] + (X87Single)rows[5] * (X87Single)inverse[7]).F;

        var relativePosition = GroundRelativePosition;
        X87Single px = xz * (X87Single)relativePosition.Z + xy * (X87Single)relativePosition.Y + xx * (X87Single)relativePosition.X;
        X87Single py = (X87Single)yz * (X87Single)relativePosition.Z + (X87Single)yy * (X87Single)relativePosition.Y + (X87Single)yx * (X87Single)relativePosition.X;
        double pz = ((X87Single)zz * (X87Single)relativePosition.Z + (X87Single)zy * (X87Single)relativePosition.Y + (X87Single)zx * (X87Single)relativePosition.X).Value;
        position = new Vector3d(
            (px + (X87Single)origin.X).Value,
            (py + (X87Single)origin.Y).Value,
            ((X87Single)pz + (X87Single)origin.Z).Value);

        // GroundSpeed is how far the platform's origin moved since the last call. IsPlatformMoving
        // is false only when it did not move at all.
        var previous = GroundPreviousPosition;
        X87Single gx = (X87Single)origin.X - (X87Single)previous.X;
        X87Single gy = (X87Single)origin.Y - (X87Single)previous.Y;
        double gz = ((X87Single)origin.Z - (X87Single)previous.Z).Value;
        GroundPreviousPosition = origin;
        GroundSpeed = new Vector3f(gx.F, gy.F, ((X87Single)gz).F);
        IsPlatformMoving = gx.Value != 0d || gy.Value != 0d || gz != 0d;
    }

    /// <summary>
    /// Records where the body stands and how it is turned in the platform's frame.
    /// </summary>
    public void UpdatePlatformPosition(bool forcePosition, bool forceOrientation)
    {
        // Nothing is recorded unless armed by SetGround or forced by the caller.
        if (!IsUpdatePlatformPos && !forcePosition && !forceOrientation) return;

        if (GroundCollider is not Igi2RigidObject platform)
        {
            // A collider that is not a rigid object clears the rigid flag and records nothing.
            if (GroundCollider != null) IsGroundRigidObject = false;
            return;
        }

        float[] rows = platform.Orientation;
        var origin = platform.Position;
        if (IsUpdatePlatformPos | forcePosition)
        {
            var position = Position;
            GroundRelativePosition = new Vector3d(
                ((X87Single)position.X - (X87Single)origin.X).Value,
                ((X87Single)position.Y - (X87Single)origin.Y).Value,
                ((X87Single)position.Z - (X87Single)origin.Z).Value);
            GroundPreviousPosition = origin;
            GroundSpeed = default;
            // The rows are stored transposed, so UpdatePlatformMovement can undo the platform's
            // rotation as it was at this moment.
            new[] { rows[0], rows[3], rows[6], rows[1], rows[4], rows[7], rows[2], rows[5], rows[8] }
                .CopyTo(_groundInverseOriginal, 0);
        }

        if (IsUpdatePlatformPos | forceOrientation)
        {
            // The relative orientation is the transpose of the platform's rows times the body's
            // rows, so the platform's rows times it give back the body's orientation.
            float[] body = Rows(Orientation);
            float[] relative = _groundRelativeOrientation;
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    relative[3 * row + column] = ((X87Single)rows[6 + row] * (X87Single)body[6 + column]
                        + (X87Single)rows[row] * (X87Single)body[column]
                        + (X87Single)rows[3 + row] * (X87Single)body[3 + column]).F;
                }
            }
        }

        // The arm is cleared, so later calls record only when forced.
        IsUpdatePlatformPos = false;
        IsGroundRigidObject = true;
    }

    /// <summary>Tells every listener where the body is and how far it reaches.</summary>
    protected void Notify()
    {
        // The reach is the length of the root translation plus the model radius, centred 4096
        // above the feet.
        var root = RootTranslation;
        float reach = (X87Single.Sqrt((X87Single)root.X * (X87Single)root.X + (X87Single)root.Y * (X87Single)root.Y + (X87Single)root.Z * (X87Single)root.Z)
            + (X87Single)ModelRadius).F;
        var centre = new Vector3d(Position.X, Position.Y, ((X87Single)Position.Z + (X87Single)4096d).Value);
        for (int i = 0; i < Notified.Count; i++)
            Notified[i].Notify(this, centre, reach);
    }

    /// <summary>
    /// Any impact is dropped. IsPopped makes the next platform carry skip once, and the relative
    /// position is recorded at the new spot.
    /// </summary>
    public void PopPosition(Vector3d position)
    {
        Position = position;
        ImpactSpeed = default;
        IsPopped = true;
        UpdatePlatformPosition(true, false);
    }

    public void PopPositionDroppingGround(Vector3d position)
    {
        DropGround();
        PopPosition(position);
    }

    /// <summary>
    /// Builds a yaw-only orientation and sets both headings to it, so no turn is left pending.
    /// </summary>
    public void PopOrientation(float gamma)
    {
        X87Single sin = X87Single.Sin((X87Single)gamma);
        IdealGamma = gamma;
        Gamma = gamma;
        float cos = X87Single.Cos((X87Single)gamma).F;
        Orientation = new Matrix3f(cos, (-sin).F, 0f, sin.F, cos, 0f, 0f, 0f, 1f);
        IsPopped = true;
        UpdatePlatformPosition(false, true);
    }

    /// <summary>
    /// Seats the body on whatever ground lies under it, however far the drop, then pops it there.
    /// </summary>
    public void SnapToGround()
    {
        var at = Position;
        GroundCollision(at, ref at, SnapTolerance);
        PopPosition(at);
    }

    public int MissionTime { get; set; }

    public int GameLoads { get; set; }

    public virtual void FlashBang(in FentaTec.Game.Igi2.Weapons.Igi2FlashBangHit hit)
    {
    }

    /// <summary>Marks the body as standing in smoke this tick when it is within range.</summary>
    public void SmokeArea(Vector3d position, float range)
    {
        // Only sets the flag. MaintainCough clears it each time it runs, so SmokeArea must be
        // called again every tick the body stays in smoke.
        float dx = ((X87Single)Position.X - (X87Single)position.X).F;
        float dy = ((X87Single)Position.Y - (X87Single)position.Y).F;
        X87Single dz = (X87Single)Position.Z - (X87Single)position.Z;
        if (X87Single.Sqrt((X87Single)dx * (X87Single)dx + (X87Single)dy * (X87Single)dy + dz * dz).Value <= range)
            _inSmoke = true;
    }

    protected void MaintainCough()
    {
        // A new cough starts only when none is playing.
        if (_inSmoke)
        {
            var cough = _cough;
            if (cough == null || !cough.IsAlive)
                _cough = Surroundings.StartSound("cough");
        }
        _inSmoke = false;
    }

    /// <summary>
    /// The per-tick upkeep every human shares: mission time, the fading muzzle flash,
    /// the blood pool under a body at rest, the cough and the shadow.
    /// </summary>
    protected void RunHuman()
    {
        if (IsActive) MissionTime++;

        // While the timer runs, the flash colour keeps 0.8 of itself each tick: 1 becomes 0.8,
        // then 0.64. Once the timer reaches zero it is cleared.
        if (IgnoreLightEffectOnVisibilityTimer != 0)
        {
            var flash = FlashEffect;
            float red = ((X87Single)flash.X * (X87Single)FlashDecay).F;
            IgnoreLightEffectOnVisibilityTimer--;
            FlashEffect = new Vector3f(
                red,
                ((X87Single)flash.Y * (X87Single)FlashDecay).F,
                ((X87Single)flash.Z * (X87Single)FlashDecay).F);
        }
        else
        {
            FlashEffect = default;
        }

        // Runs once per death: IsBloodPuddle is set even when blood is off, so the pool is never
        // retried.
        if (IsDead && !IsBloodPuddle && IsDeathPositionStabilized)
        {
            if (Surroundings.IsBlood) Shadow.BecomePool(Lightmap, true);
            IsBloodPuddle = true;
        }

        MaintainCough();
        Shadow.Run();
    }

    /// <summary>Writes the human's saved record.</summary>
    protected void WriteHumanState(FentaTec.Game.Saves.StateWriter writer, Igi2HumanSaveExtras extras)
    {
        // The fields are written in a fixed order that ReadHumanState reads back one for one.
        // Constant values fill the slots this class does not keep.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(extras);

        FentaTec.Game.Igi2.Saves.Igi2ModelObjState.Write(writer, Position, Rows(Orientation), true);
        writer.Array(Channels.Last);
        writer.Array(Channels.Current);
        writer.Real(Damage.Damage);
        writer.Bool(Channels.IsLocked);
        writer.Bool(IsDeathAnimationDone);
        writer.Bool(extras.IsWeaponReady);
        writer.Bool(extras.IsWeaponFire);
        writer.Bool(extras.IsWeaponAlternateFire);
        writer.Bool(extras.IsWeaponFired);
        writer.Bool(IsThirdPerson);
        writer.Bool(IsLockOrientation);
        writer.Bool(IsDisableDeltaTranslation);
        writer.Bool(extras.IsDisableDeltaTranslationScale);
        writer.Bool(IsRotateUpperBody);
        writer.Bool(IsDisableCollision);
        writer.Bool(IsGroundCollision);
        writer.Bool(IsObjectCollision);
        writer.Bool(true);
        writer.Bool(IsHumanCollision);
        writer.Bool(extras.IsLockActivate);
        writer.Bool(extras.IsCheckActivateButton);
        writer.Bool(false);
        writer.Bool(false);
        writer.Bool(false);
        writer.Bool(true);
        writer.Bool(IsDead);
        writer.Int((int)Pose);
        writer.Int(CameraMode);
        writer.Int(extras.ActivateTime);
        writer.Int(0);
        writer.Int(NextHitSoundTick);
        writer.Int(0);
        writer.Int(FeetSoundIndex);
        writer.Real(extras.WeaponHitProbability);
        // Alpha and Beta are each written twice; the reader keeps only the first of each pair.
        writer.Real(Alpha);
        writer.Real(Alpha);
        writer.Real(Beta);
        writer.Real(Beta);
        writer.Real(Gamma);
        writer.Real(IdealGamma);
        writer.Real(1f);
        writer.Real(GroundAngle);
        writer.Real(GroundAngleFactor);
        writer.Real(0f);
        writer.Real(extras.VisibilityFactor);
        writer.Real3(DeltaTranslation);
        writer.Real3(Speed);
        writer.Real3(ImpactSpeed);
        writer.Real3(TotalSpeed);
        writer.Real3(new Vector3f(0f, 0f, 1f));
        writer.Quaternion(Quaternion32.Identity);
        writer.Real64(DistanceToGround);
        writer.Real64(DistanceToRoof);
        writer.Real64x3(Position);
        writer.Real64x3(Position);
        writer.Real9(Rows(Orientation));
        writer.Int(extras.Difficulty);
        writer.Int(extras.MissionId);
        writer.Int(TimesSpotted);
        writer.Int(MissionShots);
        writer.Int(MissionKills);
        writer.Int(MissionHits);
        writer.Int(GameLoads);
        writer.Int(MissionTime);
        writer.Int(extras.TimesAlarmTriggered);
        writer.Int(extras.Health);
        writer.Int(0);
        writer.Int((int)Locomotion.Flags);
        writer.Int(0);
        writer.Int(Locomotion.PreviousState);
        writer.Int(0);
        writer.Int(Locomotion.CurrentState);
        writer.Array(ReadOnlySpan<byte>.Empty);
        // The ground collider is saved as its owning task when it has one.
        writer.TaskReference(GroundCollider?.Owner as GameTask);
        writer.Real64x3(GroundRelativePosition);
        writer.Real64x3(GroundPreviousPosition);
        writer.Real64x3(Position);
        writer.Real3(GroundSpeed);
        writer.Array(IdentityFrame);
        writer.Array(IdentityFrame);
        writer.Bool(IsUpdatePlatformPos);
        writer.Bool(IsPlatformMoving);
        writer.Bool(IsGroundRigidObject);
        writer.Bool(IsProtectedFromFallDamage);
        writer.Real3(AveragedGroundNormal);
        writer.Real3(SlidingSpeed);
        writer.Real9(Rows(DeadOrientation));
    }

    /// <summary>
    /// Reads the human's saved record back, and re-enters the saved locomotion state
    /// without letting its entry undo the restored switches.
    /// </summary>
    protected Igi2HumanSaveExtras ReadHumanState(FentaTec.Game.Saves.StateReader reader)
    {
        // Several saved values are read and dropped: the ground-relative position, the
        // rigid-object flag and the distances. The platform frame is recorded again later.
        ArgumentNullException.ThrowIfNull(reader);
        var extras = new Igi2HumanSaveExtras();

        var (position, rows, _) = FentaTec.Game.Igi2.Saves.Igi2ModelObjState.Read(reader);
        Position = position;
        Orientation = Matrix(rows);
        float[] last = reader.FloatArray();
        float[] current = reader.FloatArray();
        // The arrays were written last first, but Restore takes current before last.
        Channels.Restore(current, last);
        Damage.Damage = reader.Real();
        Channels.IsLocked = reader.Bool();
        IsDeathAnimationDone = reader.Bool();
        extras.IsWeaponReady = reader.Bool();
        extras.IsWeaponFire = reader.Bool();
        extras.IsWeaponAlternateFire = reader.Bool();
        extras.IsWeaponFired = reader.Bool();
        IsThirdPerson = reader.Bool();
        IsLockOrientation = reader.Bool();
        IsDisableDeltaTranslation = reader.Bool();
        extras.IsDisableDeltaTranslationScale = reader.Bool();
        IsRotateUpperBody = reader.Bool();
        IsDisableCollision = reader.Bool();
        IsGroundCollision = reader.Bool();
        IsObjectCollision = reader.Bool();
        reader.Bool();
        IsHumanCollision = reader.Bool();
        extras.IsLockActivate = reader.Bool();
        extras.IsCheckActivateButton = reader.Bool();
        reader.Bool();
        reader.Bool();
        reader.Bool();
        reader.Bool();
        IsDead = reader.Bool();
        Pose = (Igi2HumanPose)reader.Int();
        CameraMode = reader.Int();
        extras.ActivateTime = reader.Int();
        reader.Int();
        NextHitSoundTick = reader.Int();
        reader.Int();
        FeetSoundIndex = reader.Int();
        extras.WeaponHitProbability = reader.Real();
        Alpha = reader.Real();
        reader.Real();
        Beta = reader.Real();
        reader.Real();
        Gamma = reader.Real();
        IdealGamma = reader.Real();
        reader.Real();
        reader.Real();
        GroundAngleFactor = reader.Real();
        reader.Real();
        extras.VisibilityFactor = reader.Real();
        DeltaTranslation = reader.Real3();
        Speed = reader.Real3();
        ImpactSpeed = reader.Real3();
        TotalSpeed = reader.Real3();
        reader.Real3();
        reader.Quaternion();
        reader.Real64();
        reader.Real64();
        reader.Real64x3();
        reader.Real64x3();
        reader.Real9();
        extras.Difficulty = reader.Int();
        extras.MissionId = reader.Int();
        TimesSpotted = reader.Int();
        MissionShots = reader.Int();
        MissionKills = reader.Int();
        MissionHits = reader.Int();
        GameLoads = reader.Int();
        MissionTime = reader.Int();
        extras.TimesAlarmTriggered = reader.Int();
        extras.Health = reader.Int();
        reader.Int();
        uint flags = (uint)reader.Int();
        reader.Int();
        int previousState = reader.Int();
        reader.Int();
        int currentState = reader.Int();
        reader.Array();
        reader.TaskReference();
        reader.Real64x3();
        GroundPreviousPosition = reader.Real64x3();
        reader.Real64x3();
        reader.Real3();
        reader.Array();
        reader.Array();
        IsUpdatePlatformPos = reader.Bool();
        IsPlatformMoving = reader.Bool();
        reader.Bool();
        IsProtectedFromFallDamage = reader.Bool();
        AveragedGroundNormal = reader.Real3();
        SlidingSpeed = reader.Real3();
        DeadOrientation = Matrix(reader.Real9());

        // An out-of-range saved state is not entered. Entering a state may reset the switches, so
        // the saved ones are kept and put back afterwards.
        if (currentState >= 0 && currentState < Locomotion.StateCount)
        {
            var kept = (IsLockOrientation, IsDisableDeltaTranslation, IsRotateUpperBody,
                IsDisableCollision, IsGroundCollision, IsObjectCollision, IsHumanCollision);
            Locomotion.Enter(currentState, this);
            Locomotion.RestorePreviousState(previousState);
            (IsLockOrientation, IsDisableDeltaTranslation, IsRotateUpperBody,
                IsDisableCollision, IsGroundCollision, IsObjectCollision, IsHumanCollision) = kept;
        }
        // The saved flags replace whatever entering the state set.
        Locomotion.Flags = flags;
        return extras;
    }

    /// <summary>
    /// Row-major copy of a matrix.
    /// </summary>
    private static float[] Rows(Matrix3f m)
    {
        return new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33 };
    }

    /// <summary>
    /// Builds a matrix from nine row-major values.
    /// </summary>
    private static Matrix3f Matrix(float[] m)
    {
        return new Matrix3f(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
    }

    /// <summary>
    /// Packs the nine row-major floats one after another, four bytes each, in the machine's byte
    /// order.
    /// </summary>
    private static byte[] Frame(Matrix3f m)
    {
        var bytes = new byte[40];
        float[] rows = Rows(m);
        for (int i = 0; i < 9; i++)
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), rows[i]);
        return bytes;
    }

    protected virtual bool IsThePlayer => false;

    /// <summary>
    /// Whether a bullet may hit this body: never its own, never a teammate's unless
    /// this is the player, whom a shot hits by its probability.
    /// </summary>
    public bool EvaluateWeaponCollision(in FentaTec.Game.Weapons.WeaponCollisionQuery query)
    {
        // A query that ignores this body, or that this body fired, never hits. A teammate's shot
        // at a non-player returns before HearBulletPass runs. Against the player, a draw at or
        // below HitProbability hits: with 0.3, a draw of 0.25 hits.
        bool hit;
        if (ReferenceEquals(query.Ignore, this) || ReferenceEquals(query.Shooter, this))
            hit = false;
        else if (!IsThePlayer)
        {
            if (query.Shooter is Igi2Human shooter && shooter.Team == Team) return false;
            hit = true;
        }
        else
            hit = !(Random.NextDouble() > query.HitProbability);

        // Every query that reaches this point lets the body hear the bullet, whether or not it
        // hits.
        HearBulletPass(in query);
        return hit;
    }

    protected virtual void HearBulletPass(in FentaTec.Game.Weapons.WeaponCollisionQuery query)
    {
    }

    /// <summary>
    /// The interface call forwards to the public method.
    /// </summary>
    bool FentaTec.Game.Weapons.IWeaponCollisionTarget.EvaluateWeaponCollision(in FentaTec.Game.Weapons.WeaponCollisionQuery query)
    {
        return EvaluateWeaponCollision(in query);
    }

    public float Alpha { get; set; }

    public float Beta { get; set; }

    public static readonly FentaTec.Game.World.Particles.BloodTuning Blood = new(
        143.36f, 20, 22,
        new FentaTec.Game.World.Particles.BloodSpray(12, 3, 0.7853982f, 379f, 606f),
        new FentaTec.Game.World.Particles.BloodSpray(16, 3, 3.1415927f, 37f, 113f));

    private static readonly string[] WoundStains = { "hole_blood1.tex", "hole_blood2.tex" };

    private static readonly string[] DropStains = { "hole_blood3.tex", "hole_blood4.tex" };

    /// <summary>
    /// The first four entries must stay the legs and toes, since CheckBoneCollision lets only those
    /// ends lift the body.
    /// </summary>
    private static readonly string[] DeathTraceBones =
    {
        "lower left leg", "left toe end", "lower right leg", "right toe end", "head end",
        "upper left arm", "lower left arm", "lower left fingers",
        "upper right arm", "lower right arm", "lower right fingers",
    };

    /// <summary>
    /// Thirty-one entries, each from 0 to 7, matching the eight water footstep names.
    /// </summary>
    private static readonly int[] FeetSoundSequence =
    {
        0, 1, 2, 3, 4, 5, 6, 7, 3, 6, 1, 4, 2, 0, 7, 5,
        1, 3, 5, 7, 0, 2, 4, 6, 0, 2, 4, 7, 5, 1, 3,
    };

    private static readonly string[] WaterFootSteps =
    {
        "water_w_01", "water_w_02", "water_w_03", "water_w_04",
        "water_w_05", "water_w_06", "water_w_07", "water_w_08",
    };

    private static readonly string[] WaterWades = { "wade_01", "wade_02" };

    /// <summary>
    /// Written twice into each save record.
    /// </summary>
    private static readonly byte[] IdentityFrame = Frame(Matrix3f.Identity);
}
