using FentaTec.Core.Numerics;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Collision;

/// <summary>
/// The collision world from placed instances: one rigid solid per placement whose model carries collision
/// faces, with each face row mapped through the material table, beside the ground collider and terrain.
/// </summary>
public static class Igi2PlacedCollision
{
    /// <summary>One rigid object: the collision its model carries, its placement's position and
    /// orientation; null when no level of the model holds faces.</summary>
    public static Igi2RigidObject? Solid(WorldPlacement placement, CollisionLayout layout,
        Func<int, int?> material)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(material);
        // Only levels 0 and 1 are read; a level that fails to read or has no faces stays null in
        // its slot.
        var levels = new Igi2CollisionMesh?[2];
        bool any = false;
        for (int level = 0; level < levels.Length; level++)
        {
            if (!MefCollisionMesh.TryRead(placement.Model.Container, level, out var mef, layout) || mef is null)
            {
                continue;
            }
            if (mef.Faces.Length == 0)
            {
                // A level without faces adds nothing.
                continue;
            }
            var mesh = new Igi2CollisionMesh(mef);
            for (int f = 0; f < mesh.Rows.Length; f++)
            {
                // Each row is replaced by its mapped material; an unknown row (material returns
                // null) becomes None, and None is never passed to the map.
                mesh.Rows[f] = mesh.Rows[f] == Igi2MeshSearch.None
                    ? Igi2MeshSearch.None
                    : material(mesh.Rows[f]) ?? Igi2MeshSearch.None;
            }
            levels[level] = mesh;
            any = true;
        }
        if (!any)
        {
            return null;
        }
        // Attached placements get depth 1, so wires and pickups hanging from something are not
        // passed through.
        var owner = new Igi2CollisionOwner(
            placement.Owner.Type.Name, placement.Owner.Id, placement.Instance.Name,
            placement.IsAttached ? 1 : 0);
        var solid = new Igi2RigidObject(owner, levels, placement.Model.NativeMarkerBound,
            isBuildingMesh: false)
        {
            // Metres to the engine's world units.
            Position = placement.Position * 4096.0,
        };
        // The placement's orientation is copied into the solid's own array, not shared.
        placement.Orientation.CopyTo(solid.Orientation);
        return solid;
    }

    /// <param name="solids">Filled with each placement's solid, when given
    /// (<see cref="Igi2PlacedCarriers"/> reads it).</param>
    public static Igi2CollisionWorld Build(
        IEnumerable<WorldPlacement> placements,
        CollisionLayout layout,
        IWorldGroundCollider? ground,
        TerrainData? terrain,
        Func<int, int?> material,
        IDictionary<WorldPlacement, Igi2RigidObject>? solids = null)
    {
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(material);
        var objects = new List<Igi2RigidObject>();
        foreach (var placement in placements)
        {
            if (Solid(placement, layout, material) is { } solid)
            {
                objects.Add(solid);
                // Only placements that gave a solid are added; a placement seen twice throws from
                // the dictionary's Add.
                solids?.Add(placement, solid);
            }
        }
        return new Igi2CollisionWorld(objects, ground)
        {
            Ground = terrain,
        };
    }
}
