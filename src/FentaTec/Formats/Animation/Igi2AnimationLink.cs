using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>Link binding an attach object to a bone.</summary>
public readonly record struct Igi2AnimationLink(
    int Time,
    int AttachObject,
    int Bone,
    Matrix3f Orientation,
    Vector3f Translation);
