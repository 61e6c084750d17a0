using System.Buffers.Binary;
using GarnoVik.Core.Numerics;

namespace GarnoVik.Formats.World;

/// <summary>
/// One attachment in a level's <c>.mef</c> tail: a name, a position, a
/// 3x3 orientation and one int.
/// </summary>
/// <remarks>
/// 68 bytes: a space-padded 16-byte name, three position floats, nine
/// orientation floats, then the int.
/// </remarks>
public readonly record struct MefAttachment(
    string Name,
    Vector3f Position,
    Matrix3f Orientation,
    int Value)
{
    /// <summary>Bytes one attachment occupies in the tail: a space-padded 16-byte name, twelve floats and the int.</summary>
    public const int Stride = 68;

    /// <summary>Bytes the name field occupies, space-padded on the right.</summary>
    public const int NameSize = 16;

    /// <summary>
    /// The name is shown as stored, so any space padding from the 16-byte field stays unless the
    /// reader trimmed it.
    /// </summary>
    public override string ToString() => $"{Name} at {Position}";
}

/// <summary>
/// One collision triangle in a level's <c>.mef</c> collision block.
/// Indices point into the mesh geometry's vertex array; <see cref="Lightmap"/>
/// defaults to 65535, the empty sentinel.
/// </summary>
public readonly record struct MefCollisionFace(
    int I0,
    int I1,
    int I2,
    int Material,
    int Lightmap = ushort.MaxValue);

/// <summary>
/// One collision sphere in the tail of a level's <c>.mef</c>: a centre,
/// a radius and two further fields as written.
/// </summary>
public readonly record struct MefCollisionSphere(
    Vector3f Centre,
    float Radius,
    int Field4,
    int Field5);
