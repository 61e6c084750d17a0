/*
 * Builds two static collision lists from world placements: blocking meshes from collision level 0
 * and damage-only meshes from level 1. Build walks the placements once. It caches both parsed
 * levels of each model in a dictionary shared by placed and destroyed-replacement models. For a
 * bent spline segment it uses the meshes from TryBendSegment, each with its own origin and
 * identity orientation. On the unbent path character placements get no blocking or destroyed
 * entries, and `colbox` volumes leave the damage-only list only when an Elevator task appears
 * somewhere in the placements' task chains.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

internal static class ObjectCollisionIndexBuilder
{
    // Named `colbox*` volumes of an elevator shaft.
    private static bool IsElevatorShaftVolume(string instanceName)
        => instanceName.StartsWith("colbox", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Climbs from each placement's owner through Parent until null, returning true at the first
    /// DeclaredTask whose type name is exactly "Elevator" (ordinal, case-sensitive); an empty list
    /// yields false.
    /// </summary>
    private static bool HasElevatorTask(List<WorldPlacement> placements)
    {
        foreach (WorldPlacement placement in placements)
        {
            for (GameTask? task = placement.Owner; task is not null; task = task.Parent)
            {
                if (task is DeclaredTask declared
                    && string.Equals(declared.Type.Name, "Elevator", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static (ObjectCollisionEntry[] Blocking, ObjectCollisionEntry[] DamageOnly) Build(
        IEnumerable<WorldPlacement> placements,
        CollisionLayout? collision,
        Func<string, MefModel?>? models)
    {
        // The input is enumerated into a list once because it is read twice, by HasElevatorTask
        // and by the main loop.
        List<WorldPlacement> placementList = placements.ToList();
        // Decided once for the whole set, so a single Elevator task anywhere turns on the `colbox`
        // exclusion for every placement.
        bool hasElevator = HasElevatorTask(placementList);
        List<ObjectCollisionEntry> blocking = [];
        List<ObjectCollisionEntry> damageOnly = [];
        // Failed reads are cached as null entries too, so a model whose levels cannot be read is
        // not read again for later placements.
        Dictionary<MefModel, (MefCollisionMesh? Blocking, MefCollisionMesh? DamageOnly)> parsedModels = [];

        // Collision level 0 is the blocking mesh and level 1 the damage-only mesh, both rotated by the
        // placement's orientation; each model's meshes are parsed once.
        foreach (WorldPlacement placement in placementList)
        {
            // Rotor placements move, so they stay out of the static collision index.
            if (placement.IsRotor)
            {
                continue;
            }

            // The first placement of a model parses both levels; later placements of the same
            // model reuse the cached pair.
            if (!parsedModels.TryGetValue(placement.Model, out (MefCollisionMesh? Blocking, MefCollisionMesh? DamageOnly) meshes))
            {
                meshes = (
                    MefCollisionMesh.TryRead(placement.Model.Container, 0, out MefCollisionMesh? level0, collision) ? level0 : null,
                    MefCollisionMesh.TryRead(placement.Model.Container, 1, out MefCollisionMesh? level1, collision) ? level1 : null);
                parsedModels[placement.Model] = meshes;
            }

            // Placement positions are in edges and are scaled to 4096 units each, so X = 1.5
            // becomes 6144.
            Vector3d origin = new(
                placement.Position.X * 4096.0,
                placement.Position.Y * 4096.0,
                placement.Position.Z * 4096.0);
            string baseName = ModelNameRegistry.DescribeModel(placement.Instance.Name);
            // With base name "B" and task name "T" the entry is called "B [T]"; a null or empty
            // task name leaves just "B".
            string entryName = string.IsNullOrEmpty(placement.TaskName)
                ? baseName
                : $"{baseName} [{placement.TaskName}]";

            // A bent spline segment's collision is bent exactly like its drawable.
            if (TryBendSegment(placement, models, collision, out MefCollisionMesh? bentLevel0, out Vector3d bentOrigin0,
                out MefCollisionMesh? bentLevel1, out Vector3d bentOrigin1))
            {
                // A bent level is placed at the segment's own origin with identity orientation
                // instead of the placement's origin and orientation; an empty or missing level is
                // not indexed.
                if (bentLevel0 is not null && bentLevel0.Faces.Length > 0)
                {
                    blocking.Add(ObjectCollisionEntry.Create(bentLevel0, bentOrigin0, Matrix3f.Identity,
                        placement.Instance.Name, entryName, placement.TaskName, placement.Owner, placement));
                }

                if (bentLevel1 is not null && bentLevel1.Faces.Length > 0)
                {
                    damageOnly.Add(ObjectCollisionEntry.Create(bentLevel1, bentOrigin1, Matrix3f.Identity,
                        placement.Instance.Name, entryName, placement.TaskName, placement.Owner, placement, true));
                }

                // Skipping here drops the placement's unbent meshes and its destroyed replacement,
                // even when only one level could be bent.
                continue;
            }

            // The character check applies only to the blocking list; a character's damage-only
            // mesh is still indexed.
            if (meshes.Blocking is not null && meshes.Blocking.Faces.Length > 0 && !IsCharacterPlacement(placement))
            {
                blocking.Add(ObjectCollisionEntry.Create(meshes.Blocking, origin, placement.Orientation,
                    placement.Instance.Name, entryName, placement.TaskName, placement.Owner, placement));
            }

            if (meshes.DamageOnly is not null && meshes.DamageOnly.Faces.Length > 0)
            {
                // Without an Elevator task, `colbox` volumes are kept like any other damage-only
                // mesh.
                if (!hasElevator || !IsElevatorShaftVolume(placement.Instance.Name))
                {
                    damageOnly.Add(ObjectCollisionEntry.Create(meshes.DamageOnly, origin, placement.Orientation,
                        placement.Instance.Name, entryName, placement.TaskName, placement.Owner, placement, true));
                }
            }

            // A destroyed replacement model brings its own collision, kept at the intact instance's
            // translation and orientation.
            if (placement.DestroyedReplacement is not null && !IsCharacterPlacement(placement))
            {
                WorldModelBinding destroyed = placement.DestroyedReplacement;
                // The destroyed model goes through the same cache, so a model that is both placed
                // and used as a replacement is parsed once.
                if (!parsedModels.TryGetValue(destroyed.Model, out (MefCollisionMesh? Blocking, MefCollisionMesh? DamageOnly) destroyedMeshes))
                {
                    destroyedMeshes = (
                        MefCollisionMesh.TryRead(destroyed.Model.Container, 0, out MefCollisionMesh? destroyedLevel0, collision) ? destroyedLevel0 : null,
                        MefCollisionMesh.TryRead(destroyed.Model.Container, 1, out MefCollisionMesh? destroyedLevel1, collision) ? destroyedLevel1 : null);
                    parsedModels[destroyed.Model] = destroyedMeshes;
                }

                // Continuing the example, a replacement instance "D" gives "B [T] (destroyed: D)".
                string destroyedName = $"{entryName} (destroyed: {destroyed.Instance.Name})";
                if (destroyedMeshes.Blocking is not null && destroyedMeshes.Blocking.Faces.Length > 0)
                {
                    // Destroyed entries pass an extra trailing true after the flag that the intact
                    // entries of the same list use.
                    blocking.Add(ObjectCollisionEntry.Create(destroyedMeshes.Blocking, origin, placement.Orientation,
                        placement.Instance.Name, destroyedName, placement.TaskName, placement.Owner, placement, false, true));
                }

                if (destroyedMeshes.DamageOnly is not null && destroyedMeshes.DamageOnly.Faces.Length > 0)
                {
                    damageOnly.Add(ObjectCollisionEntry.Create(destroyedMeshes.DamageOnly, origin, placement.Orientation,
                        placement.Instance.Name, destroyedName, placement.TaskName, placement.Owner, placement, true, true));
                }
            }
        }

        // Both arrays keep placement order, with each placement's destroyed entries right after
        // its own.
        return (blocking.ToArray(), damageOnly.ToArray());
    }

    // Bends the collision levels of a placement on a SplineObjWaypoint segment, the segment running
    // from the previous waypoint to the placement's own.
    internal static bool TryBendSegment(
        WorldPlacement placement,
        Func<string, MefModel?>? models,
        CollisionLayout? collision,
        out MefCollisionMesh? level0,
        out Vector3d origin0,
        out MefCollisionMesh? level1,
        out Vector3d origin1)
    {
        // The outputs are cleared first, so every false return leaves null meshes and zero
        // origins.
        level0 = level1 = null;
        origin0 = origin1 = default;
        // Bending needs bent geometry, an owner that is a SplineObjWaypoint task, and a parent
        // task whose children hold the waypoint sequence.
        if (placement.BentGeometry is null
            || placement.Owner is not DeclaredTask { Type.Name: "SplineObjWaypoint" } waypoint
            || waypoint.Parent is not { } sceneTask)
        {
            return false;
        }

        // Walk the scene's declared children in order to find the SplineObjWaypoint before this one.
        DeclaredTask? previousWaypoint = null;
        // Keeps the last SplineObjWaypoint seen before this waypoint; other task types in between
        // are ignored, and if the waypoint is never met the last waypoint in the list is used.
        foreach (GameTask? child in sceneTask.Children)
        {
            if (child == waypoint)
            {
                break;
            }

            if (child is DeclaredTask { Type.Name: "SplineObjWaypoint" } declared)
            {
                previousWaypoint = declared;
            }
        }

        if (previousWaypoint is null)
        {
            return false; // the first waypoint has no segment
        }

        MefModel placed = placement.Model; // the drawable being bent is always the placed model
        // Without a supplied resolver, only the placement's own instance name resolves
        // (case-insensitively), and it resolves to the placed model.
        Func<string, MefModel?> resolve = models ?? (name =>
            string.Equals(name, placement.Instance.Name, StringComparison.OrdinalIgnoreCase) ? placed : null);
        // The wrapper makes the instance name resolve to the placed model even when the supplied
        // resolver returns null for it.
        Func<string, MefModel?> resolveModel = name =>
        {
            MefModel? resolved = resolve(name);
            if (resolved is null && string.Equals(name, placement.Instance.Name, StringComparison.OrdinalIgnoreCase))
            {
                resolved = placed;
            }

            return resolved;
        };

        bool bent = false;
        // Chunk 0 and chunk 1 are built on their own, so a failure on one level still lets the
        // other be bent.
        for (int chunk = 0; chunk < 2; chunk++)
        {
            RetailSplineSegment? segment = RetailWorldObjects.BuildSegment(previousWaypoint, waypoint, resolveModel, chunk, out bool flush);
            // The segment must carry three floats per collision vertex and four per sphere: 10
            // vertices need 30 floats and 2 spheres need 8, otherwise this level is left unbent.
            if (segment is null
                || !MefCollisionMesh.TryRead(placed.Container, chunk, out MefCollisionMesh? raw, collision)
                || raw is null
                || raw.Vertices.Count * 3 != segment.Vertices.Length
                || raw.Spheres.Count * 4 != segment.Spheres.Length)
            {
                continue; // no segment for this level
            }

            // Unpacks the segment's flat x,y,z stream into one vector per collision vertex, in the
            // collision mesh's vertex order.
            Vector3f[] vertices = new Vector3f[raw.Vertices.Count];
            for (int index = 0; index < vertices.Length; index++)
            {
                vertices[index] = new Vector3f(
                    segment.Vertices[3 * index], segment.Vertices[3 * index + 1], segment.Vertices[3 * index + 2]);
            }

            MefCollisionSphere[] spheres = new MefCollisionSphere[raw.Spheres.Count];
            for (int index = 0; index < spheres.Length; index++)
            {
                // The `with` copy keeps every other field of the original sphere and replaces only
                // its centre and radius.
                spheres[index] = raw.Spheres[index] with
                {
                    Centre = new Vector3f(
                        segment.Spheres[4 * index], segment.Spheres[4 * index + 1], segment.Spheres[4 * index + 2]),
                    Radius = segment.Spheres[4 * index + 3],
                };
            }

            // The segment's position becomes this level's origin, replacing the scaled placement
            // position used for unbent meshes.
            Vector3d origin = new(segment.Position[0], segment.Position[1], segment.Position[2]);
            if (chunk == 0)
            {
                level0 = raw.WithVertices(vertices, spheres);
                origin0 = origin;
            }
            else
            {
                level1 = raw.WithVertices(vertices, spheres);
                origin1 = origin;
            }

            bent = true;
        }

        // True when at least one level was bent; Build then indexes only the bent levels for this
        // placement.
        return bent;
    }

    private static bool IsCharacterPlacement(WorldPlacement placement)
        => WorldScene.IsCharacterTypeName(placement.Owner.Type.Name);
}
