/*
 * Declares how world placements near a point are found and grouped with their riders, and how they
 * are shattered, breached with a holed mesh, or mended.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering;

/// <summary>World placements that can be shattered or breached</summary>
public interface IShatterableWorld
{
    /// <summary>
    /// Each result pairs a placement with its distance in metres.
    /// </summary>
    List<(WorldPlacement Placement, double DistanceMetres)> PlacementsNear(WorldScene scene, Vector3d centreMetres, double reachMetres);

    ShatterSource ShatterSourceOf(WorldPlacement placement);

    List<(WorldPlacement Rider, Vector3d Centre, bool Attached)> RidersOf(WorldScene scene, WorldPlacement holder, double reachMetres);

    void Shatter(WorldPlacement placement);

    bool Breach(WorldPlacement placement, MeshGeometry holed);

    void MendShattered();
}
