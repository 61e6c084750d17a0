using System.Numerics;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>
/// Samples a bone track between its keys.
/// </summary>
public static class BoneTrackSampler
{

    /// <summary>
    /// Component-wise scaling of a translation by a weight.
    /// </summary>
    private static Vector3f Scale(Vector3f value, float factor)
    {
        return new(value.X * factor, value.Y * factor, value.Z * factor);
    }

    private static Vector3f Add(Vector3f left, Vector3f right)
    {
        return new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    }
}
