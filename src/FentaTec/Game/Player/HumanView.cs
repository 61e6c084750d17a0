using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// The first-person view: the view skeleton's skeletal clip at the posed eye, for the viewmodel.
/// </summary>
public sealed class HumanView
{
    /// <summary>
    /// The view rig's skeleton.
    /// </summary>
    public const int SkeletonId = 5;

    /// <summary>
    /// <c>VIEW.LST::005_01_1</c>, the model every stance draws.
    /// </summary>
    public const string ModelName = "005_01_1";

    /// <summary>
    /// Horizontal camera tan x in world space: 1.0, a 90° horizontal field of view.
    /// </summary>
    public const float DefaultTanX = 1.0f;

    /// <summary>
    /// The viewmodel's own tan x, used by the viewmodel camera in place of
    /// <see cref="DefaultTanX"/>.
    /// </summary>
    public const float DefaultViewModelTanX = 0.57735026f;

    /// <summary>
    /// The bone object is the only animation state the view holds; every weapon-track call goes
    /// through track 0 of it.
    /// </summary>
    private readonly BoneObject _bones;
    /// <summary>
    /// Cached pose, cleared by anything that changes the clock, the clip or the orientation; null
    /// means the next Pose() call rebuilds it.
    /// </summary>
    private BonePose? _pose;

    /// <summary>
    /// The eye's orientation. Its forward row is the direction the wall pull-back runs along.
    /// </summary>
    public Matrix3f EyeOrientation { get; set; } = Matrix3f.Identity;

    /// <summary>
    /// The camera's horizontal tan x.
    /// </summary>
    public float TanX { get; set; } = DefaultTanX;

    /// <summary>
    /// The camera's horizontal view tan on the viewmodel's own camera,
    /// <see cref="DefaultViewModelTanX"/> by default. The world camera keeps its own
    /// <see cref="TanX"/>.
    /// </summary>
    public float ViewModelTanX { get; set; } = DefaultViewModelTanX;

    /// <summary>Builds a view around the view skeleton track set.</summary>
    public HumanView(BoneAnimationSet set)
    {
        // The set is checked before the skeleton id is read, so a null set fails with its own
        // message.
        ArgumentNullException.ThrowIfNull(set);
        // Only the view skeleton is accepted, since the attachment bones used below (3, 52, 55)
        // are indexed on that skeleton.
        if (set.Skeleton.Id != SkeletonId)
        {
            throw new ArgumentException(
                $"The view rig is skeleton {SkeletonId}, but this set is skeleton {set.Skeleton.Id}.", nameof(set));
        }

        _bones = new BoneObject(set);
    }

    /// <summary>The bone object the view animates.</summary>
    public BoneObject Bones => _bones;

    /// <summary>The eye's position in the world.</summary>
    public Vector3d Position
    {
        get
        {
            // Root motion is sampled on every read, so the position follows the clip without
            // waiting for the cached pose.
            Vector3f motion = _bones.SampleRootMotion();
            // Root motion is authored in body space and turned by the facing before it is added to
            // the eye.
            Vector3f rotated = Rotate(_orientation, motion);

            // The eye is moved along the eye's forward row by the eased wall pull-back.
            Vector3f walk = Forward(EyeOrientation);
            // WallPullbackInUnits is zero or negative, so this moves the eye backward along the
            // forward row.
            return new Vector3d(
                Eye.X + rotated.X + walk.X * WallPullbackInUnits,
                Eye.Y + rotated.Y + walk.Y * WallPullbackInUnits,
                Eye.Z + rotated.Z + walk.Z * WallPullbackInUnits);
        }
    }

    /// <summary>The frame's root motion before the pose orientation.</summary>
    public Vector3f RootMotion => _bones.SampleRootMotion();

    /// <summary>
    /// The body's facing, applied to the authored direction.
    /// </summary>
    public Matrix3f Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            // The cached pose was built with the old orientation, so it must be dropped.
            _pose = null;
        }
    }

    /// <summary>The posing matrix's current value.</summary>
    private Matrix3f _orientation = Matrix3f.Identity;

    /// <summary>The eye this frame.</summary>
    public Vector3d Eye { get; set; }

    /// <summary>
    /// Units the camera has been pulled back toward its wall, eased rather than tested per
    /// frame.
    /// </summary>
    public double WallPullbackInUnits { get; private set; }

    /// <summary>Starts an animation on the weapon track.</summary>
    public BoneClip PlayWeaponAnimation(int animationId, bool loops, float blendSeconds = 0.0f)
    {
        // The weapon track plays its clips forwards.
        BoneClip clip = _bones.Play(
            0,
            animationId,
            loops,
            backwards: false,
            blendSeconds);
        // The pose is dropped because the clip it was sampled from may have changed.
        _pose = null;
        return clip;
    }

    /// <summary>The clip on the weapon track, if any.</summary>
    public BoneClip? WeaponClip => _bones.SourceOf(0);

    /// <summary><see langword="true"/> while someone has put a clip on the weapon track.</summary>
    public bool IsPosed => _bones.SourceOf(0) is not null;

    /// <summary><see langword="true"/> when the weapon clip ran out this tick.</summary>
    public bool ClipEnded => _bones.SourceOf(0)?.EndedThisTick ?? false;

    /// <summary>
    /// The weapon clip's progress as the fraction it has reached, clamped at one. Zero with no
    /// clip performing.
    /// </summary>
    public float ClipProgress
    {
        get
        {
            BoneClip? clip = _bones.SourceOf(0);
            // A zero or negative duration would divide by zero, so it reads as no progress.
            if (clip is null || clip.Animation.Duration <= 0f)
            {
                return 0f;
            }

            // For example, 0.75 s into a 0.5 s looping clip whose time has not wrapped still reads
            // 1.
            return System.Math.Clamp(clip.Time / clip.Animation.Duration, 0f, 1f);
        }
    }

    /// <summary>
    /// Whether the weapon clip has just played the event payload with this identifier.
    /// </summary>
    public bool CrossedEvent(int eventId)
    {
        return _bones.SourceOf(0)?.CrossedEvent(eventId) ?? false;
    }

    /// <summary>
    /// Jumps the weapon clip to <paramref name="time"/>.
    /// </summary>
    public void SkipTo(float time)
    {
        BoneClip? clip = _bones.SourceOf(0);
        // With no clip this does nothing, but the pose is dropped either way.
        clip?.SkipTo(time);
        _pose = null;
    }

    /// <summary>Advances the clocks; each tick plays the next pose.</summary>
    public void Tick()
    {
        _bones.Tick();
        // The pose from the previous tick is dropped so the next read samples the new clock.
        _pose = null;
    }

    /// <summary>
    /// Eases the wall pull-back toward this frame's probe.
    /// </summary>
    /// <remarks>
    /// A probe is cast from the eye along the eye's forward row; a hit sets the target offset,
    /// a miss eases it back to zero.
    /// </remarks>
    public void TickWallPullback(WorldRayCast walls)
    {
        ArgumentNullException.ThrowIfNull(walls);

        Vector3f forward = Forward(EyeOrientation);
        var probeEnd = new Vector3d(
            Eye.X + forward.X * HumanViewWallPullback.ProbeDistanceInUnits,
            Eye.Y + forward.Y * HumanViewWallPullback.ProbeDistanceInUnits,
            Eye.Z + forward.Z * HumanViewWallPullback.ProbeDistanceInUnits);

        // A hit 1900 units along the 2048-unit probe gives a target of -148; a miss gives 0.
        double target = walls(Eye, probeEnd, out WorldRayHit hit)
            ? HumanViewWallPullback.TargetForHit(hit.Distance)
            : 0.0;
        // The offset moves by at most one step per call, so a wall found suddenly is eased in over
        // several frames.
        WallPullbackInUnits = HumanViewWallPullback.Advance(WallPullbackInUnits, target);
    }

    /// <summary>The current pose.</summary>
    public BonePose Pose()
    {
        // The pose is built at most once between invalidations.
        return _pose ??= _bones.Pose(_orientation, default);
    }

    /// <summary>One bone's attachment point, by index.</summary>
    public BoneAttachment Attachment(int bone)
    {
        // Attachments use Position, so they include root motion and the wall pull-back.
        return Resolve(Pose(), Position, bone);
    }

    /// <summary>The held weapon (bone 3), in world space.</summary>
    public BoneAttachment HeldWeapon => Attachment(3);

    /// <summary>
    /// Bone 52, the right-hand (pistol) weapon anchor, in world space.
    /// </summary>
    public BoneAttachment HeldWeaponSecondary => Attachment(52);

    /// <summary>
    /// Bone 55, the shell-ejection spawn anchor, in world space.
    /// </summary>
    public BoneAttachment HeldWeaponTertiary => Attachment(55);

    /// <summary>
    /// <paramref name="bone"/>'s attachment position under <paramref name="pose"/>, taken
    /// from the holder's posed origin.
    /// </summary>
    public static BoneAttachment Resolve(BonePose pose, Vector3d origin, int bone)
    {
        ArgumentNullException.ThrowIfNull(pose);
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        // The bone index must lie in [0, BoneCount), and this is checked before the arrays are
        // read.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, pose.BoneCount);

        // Bone offsets are added to the origin without rotation; the pose is already built with
        // the facing.
        Vector3f offset = pose.Positions[bone];
        return new BoneAttachment(
            new Vector3d(origin.X + offset.X, origin.Y + offset.Y, origin.Z + offset.Z),
            pose.Rotations[bone]);
    }

    /// <summary>Applies a rotation matrix to a direction vector.</summary>
    private static Vector3f Rotate(Matrix3f m, Vector3f v)
    {
        return new Vector3f(
            m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z,
            m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z,
            m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z);
    }

    /// <summary>
    /// The matrix's forward row.
    /// </summary>
    private static Vector3f Forward(Matrix3f m)
    {
        // Column 2 is read, so the forward row depends on the matrix layout used by Matrix3f.
        return new Vector3f(m.M12, m.M22, m.M32);
    }
}
