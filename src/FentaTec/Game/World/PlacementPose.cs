/*
 * Delegate that produces a placement's position in metres and its orientation, with a bool success
 * result.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public delegate bool PlacementPose(
    WorldPlacement placement,
    out Vector3d positionMetres,
    out Matrix3f orientation);
