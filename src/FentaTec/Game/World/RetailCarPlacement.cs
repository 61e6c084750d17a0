using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>Spawn data not found in the original definition (<c>CreateOBject</c>/<c>CreateCar</c>).</summary>
public readonly record struct RetailCarPlacement(
    Vector3d Position,
    Vector3f Orientation,
    float OriginalThrust,
    bool CollisionDetection,
    bool ForceZ,
    int WheelAttachments);
