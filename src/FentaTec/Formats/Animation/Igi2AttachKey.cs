using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>Local attach-object key in tick samples.</summary>
public readonly record struct Igi2AttachKey(
    int Time,
    Vector3f Translation,
    Quaternion32 Rotation);
