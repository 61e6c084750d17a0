using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// A keyframe animation covering a parented bone set.
/// </summary>
/// <remarks>
/// Every bone carries its own rotation track, and every track is timed on the same clock, named by
/// <see cref="FrameStep"/>.
/// </remarks>
public sealed class BoneAnimation
{
    /// <summary>The clock every channel keyframe is timed on, in hertz: a track time is measured in frames of <c>1/160</c> of a second.</summary>
    public const float FrameStep = 160f;

    /// <summary>
    /// Every array is held exactly as given and then exposed as a read-only view; Create copies its
    /// inputs first, so later caller changes do not reach the animation.
    /// </summary>
    private readonly BoneTranslationKey[] _translation;
    private readonly BoneRotationKey[][] _rotations;
    private readonly BoneAnimationEvent[] _events;

    internal BoneAnimation(int id, float duration, uint flags, BoneTranslationKey[] translation, BoneRotationKey[][] rotations, BoneAnimationEvent[] events)
    {
        Id = id;
        Duration = duration;
        Flags = flags;
        _translation = translation;
        _rotations = rotations;
        _events = events;
    }

    /// <summary>
    /// Builds an animation from its parts, for a caller that is synthesising one rather than reading it from an IFF.
    /// </summary>
    /// <param name="id">The animation's id.</param>
    /// <param name="duration">The length in seconds; the channels share the <c>160</c> hz clock regardless.</param>
    /// <param name="rotations">One rotation track per bone, in the order the skeleton's bones are held. The count is the
    /// bone count.</param>
    /// <param name="translation">Position keyframes, for an animation that moves something rather than turning it.</param>
    /// <param name="events">The clock events an animation fires mid-way.</param>
    /// <param name="flags">The chunk's bit field; see <see cref="CyclicFlag"/>.</param>
    /// <exception cref="ArgumentException">A track is missing, which is not the same thing as an empty one.</exception>
    public static BoneAnimation Create(
        int id,
        float duration,
        IReadOnlyList<IReadOnlyList<BoneRotationKey>> rotations,
        IReadOnlyList<BoneTranslationKey>? translation = null,
        IReadOnlyList<BoneAnimationEvent>? events = null,
        uint flags = 0)
    {
        ArgumentNullException.ThrowIfNull(rotations);

        var tracks = new BoneRotationKey[rotations.Count][];

        for (int bone = 0; bone < rotations.Count; bone++)
        {
            // A null track is rejected, while an empty list is accepted and stands for a bone that
            // does not move.
            tracks[bone] = rotations[bone] is { } track
                ? track.ToArray()
                : throw new ArgumentException($"Bone {bone} has no rotation track.", nameof(rotations));
        }

        return new BoneAnimation(
            id,
            duration,
            flags,
            translation is null ? [] : translation.ToArray(),
            tracks,
            events is null ? [] : events.ToArray());
    }

    /// <summary>The animation's id.</summary>
    public int Id { get; }

    /// <summary>The declared duration in seconds.</summary>
    public float Duration { get; }

    /// <summary>
    /// The chunk's flags field; the <see cref="CyclicFlag"/> bit makes the animation <i>cyclic</i>.
    /// </summary>
    public uint Flags { get; }

    /// <summary>Whether <see cref="CyclicFlag"/> is set, so that the animation loops rather than holding its last pose.</summary>
    public bool IsCyclic => (Flags & CyclicFlag) != 0;

    /// <summary>The flag bit that makes an animation cyclic.</summary>
    public const uint CyclicFlag = 0x8000_0000;

    /// <summary>The number of rotation tracks, one per bone.</summary>
    public int BoneCount => _rotations.Length;

    /// <summary>The keyframes of <paramref name="bone"/>'s rotation track; empty when it is a stationary bone.</summary>
    public ReadOnlySpan<BoneRotationKey> Rotations(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        // The bone index has to fall within 0 to BoneCount minus 1.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _rotations.Length);

        return _rotations[bone];
    }

    /// <summary>
    /// Every translation keyframe in the animation.
    /// </summary>
    public ReadOnlySpan<BoneTranslationKey> Translation => _translation;

    /// <summary>
    /// The animation's recorded clock events.
    /// </summary>
    public IReadOnlyList<BoneAnimationEvent> Events => _events;
}

/// <summary>
/// One keyframe of a bone's rotation track.
/// </summary>
/// <remarks>
/// The layout is a 16-byte quaternion, a time, then two quaternions which are the incoming and outgoing handles a
/// quaternion spline is built from.
/// </remarks>
/// <param name="Rotation">The key as a unit quaternion.</param>
/// <param name="Time">The key's position on the <see cref="BoneAnimation.FrameStep"/> clock.</param>
/// <param name="OutTangent">The key's outgoing spline handle.</param>
/// <param name="InTangent">The key's incoming spline handle.</param>
public readonly record struct BoneRotationKey(
    Quaternion32 Rotation,
    float Time,
    Quaternion32 OutTangent,
    Quaternion32 InTangent)
{
    /// <summary>The record's size in the stream: three 16-byte quaternions and a four-byte time.</summary>
    public const int SizeInBytes = 52;

    /// <summary>The record without its two tangent quaternions.</summary>
    public const int ShortSizeInBytes = 20;
}
