using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// One explosion smoke puff: where it is, how big it is and how it grows, how long it
/// lasts and fades, and how it turns.
/// </summary>
public sealed record ExplosionSmokePuff(
    int Flags,
    Vector3d Position,
    float Size,
    float SizeDelta,
    int Lifetime,
    int Fadetime,
    float Intensity,
    float Rotation,
    float RotationDelta);
