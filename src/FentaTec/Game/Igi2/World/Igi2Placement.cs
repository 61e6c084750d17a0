using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One world-file placement in I.G.I. 2's terms — everything the binary format
/// leaves implicit.
/// </summary>
public readonly record struct Igi2Placement(
    int LevelId,
    string TypeName,
    string Model,
    Vector3d Position,
    Vector3f Orientation,
    int RenderGroup,
    int ModelVariant = 0,
    string MountedModel = "",
    Vector3f MountedOrientation = default,
    Matrix3f? Frame = null,
    IIgi2PlacementGeometry? Geometry = null,
    string DestroyedModel = "",
    string MountedOn = "",
    IReadOnlyList<string>? Wears = null);
