/*
 * Value records for decoded bone animation data, translation keys and animation events, each
 * carrying byte sizes that match the record strides the BOBJ reader walks.
 */
using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>One animated translation. 40 bytes in <c>BOAN</c>, 16 in <c>BOLN</c>.</summary>
public readonly record struct BoneTranslationKey(
    Vector3f Position,
    float Time,
    Vector3f OutTangent,
    Vector3f InTangent)
{
    /// <summary>
    /// The 40 bytes are 12 of position, 4 of time, then 12 each for the out and in tangents.
    /// </summary>
    public const int SizeInBytes = 40;

    public const int ShortSizeInBytes = 16;
}

/// <summary>
/// One animation event. <see cref="BoneIndex"/> is the skeleton row id, or <see cref="NoBone"/> when the
/// event is not attached to a bone.
/// </summary>
public readonly record struct BoneAnimationEvent(int EventId, int BoneIndex, float Time, Vector3f Position)
{
    public const int SizeInBytes = 24;

    public const int NoBone = -1;
}
