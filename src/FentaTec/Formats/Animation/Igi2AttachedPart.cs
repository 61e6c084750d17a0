using FentaTec.Core.Numerics;

namespace FentaTec.Formats.Animation;

/// <summary>Attached part from <c>Parts/PART{n}.CM</c>.</summary>
public readonly record struct Igi2AttachedPart(
    string Model,
    Vector3f Position,
    Matrix3f Orientation);
