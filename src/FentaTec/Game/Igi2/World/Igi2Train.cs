using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Vehicles;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// A train placed on a railroad: the lead task and one child task per carriage,
/// each laid along the path one model length after the one before it
/// (<see cref="Carriages"/>).
/// </summary>
public static class Igi2Train
{
    public const string TrainType = "Train";

    public const string RailroadParameter = "RailroadQTaskID";

    public const string DistanceParameter = "Position";

    /// <summary>
    /// The lead and its children, the lead first, placed along the path; empty when a
    /// carriage's model cannot be measured or the walk fails.
    /// </summary>
    public static IReadOnlyList<Igi2Placement> Carriages(Igi2TrainTask lead, Igi2SplinePath path, Func<string, MefModel?> models)
    {
        ArgumentNullException.ThrowIfNull(lead);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(models);

        List<Igi2TrainTask> carriages = [lead];
        // Only the lead's direct children that are train tasks count, and they keep the order of
        // the child list.
        carriages.AddRange(lead.Children.OfType<Igi2TrainTask>());

        // Each carriage's length, read from its own model, and signed by the lead's
        // direction along the path.
        float[] distances = new float[carriages.Count];
        for (int i = 0; i < carriages.Count; i++)
        {
            if (!TryMeasure(carriages[i].Model, models, out float length)) return [];

            // The sign sets which way the walk goes along the path; FlipDirection walks forward
            // and the default walks backward.
            distances[i] = lead.FlipDirection ? length : -length;
        }

        // The walk gives one point more than the number of distances, so carriage i lies between
        // points i and i+1.
        if (!path.TryWalk(lead.OriginalPosition, distances, out Vector3d[] points)) return [];

        List<Igi2Placement> placements = [];
        for (int i = 0; i < carriages.Count; i++)
        {
            // Each carriage faces from its back point to its front point, so it lies along the
            // path between them.
            Matrix3f rotation = Facing(points[i], points[i + 1]);
            placements.Add(new Igi2Placement(
                carriages[i].Id, TrainType, carriages[i].Model,
                Offset(points[i], rotation, carriages[i].DisplacementX, carriages[i].DisplacementZ),
                default, 0, 0, string.Empty, default, rotation, null, "", "", null));
        }

        return placements;
    }

    /// <summary>
    /// The distance between a model's first two magic vertices; false when the model
    /// is missing, has fewer than two of them, or they coincide.
    /// </summary>
    public static bool TryMeasure(string? model, Func<string, MefModel?> models, out float length)
    {
        ArgumentNullException.ThrowIfNull(models);
        length = 0;
        MefModel? mef = string.IsNullOrWhiteSpace(model) ? null : models(model);
        // Magic vertices 0 and 1 mark the carriage's two ends.
        if (mef is null || !mef.TryGetMagicVertex(0, out Vector3f near) || !mef.TryGetMagicVertex(1, out Vector3f far))
            return false;

        float dx = near.X - far.X, dy = near.Y - far.Y, dz = near.Z - far.Z;
        length = MathF.Sqrt(dx * dx + dy * dy + dz * dz);

        // A zero length would give the walk no direction.
        return length > 0;
    }

    /// <summary>
    /// A rotation whose second column is the unit direction from back to front, the
    /// first the horizontal perpendicular to it and the third their cross product;
    /// the identity when the two points coincide.
    /// </summary>
    public static Matrix3f Facing(Vector3d front, Vector3d back)
    {
        Vector3f forward = new Vector3f((float)(front.X - back.X), (float)(front.Y - back.Y), (float)(front.Z - back.Z))
            .NormalizedOrSelf(0f);
        if (forward.X == 0 && forward.Y == 0 && forward.Z == 0) return Matrix3f.Identity;

        // (y, -x, 0) lies across the track in the ground plane, so the carriage does not bank even
        // on a slope.
        Vector3f up = new Vector3f(forward.Y, -forward.X, 0).NormalizedOrSelf(0f);
        Vector3f left = Vector3f.Cross(up, forward).NormalizedOrSelf(0f);
        return new Matrix3f(
            up.X, forward.X, left.X,
            up.Y, forward.Y, left.Y,
            up.Z, forward.Z, left.Z);
    }

    /// <summary>
    /// The displacements are in the same units as the tile sizes and are scaled by 4096, then laid
    /// along the first (across) and third columns of the facing.
    /// </summary>
    public static Vector3d Offset(Vector3d point, Matrix3f facing, float across, float up)
    {
        float a = across * 4096f, h = up * 4096f;
        return new Vector3d(
            point.X + facing.M11 * a + facing.M13 * h,
            point.Y + facing.M21 * a + facing.M23 * h,
            point.Z + facing.M31 * a + facing.M33 * h);
    }
}
