using System.Collections.Generic;

using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>Remaining top-level attach-part payload observed in <c>.ca</c> records after the 36-byte <c>OBJECT</c> record.</summary>
/// <param name="Name">Attach bone-group name without the _BASE suffix.</param>
/// <param name="Position">Attach object local position.</param>
/// <param name="Orientation">Attach object local orientation as a 3x3 basis matrix.</param>
/// <param name="Bone">Skinned bone index from +0x00050.</param>
/// <param name="Id">Attach/vhot index from +0x0005c.</param>
/// <param name="Keys">Local attach-offset keys from the Attach leaf and nested Object key streams.</param>
public sealed record Igi2AnimationAttachObject(
    string Name,
    Vector3f Position,
    Matrix3f Orientation,
    int Bone,
    int Id,
    IReadOnlyList<Igi2AttachKey> Keys);
