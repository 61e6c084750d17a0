/*
 * Derives world placements for train cars and for bent spline track segments from model data
 * looked up by name. Place sizes a car from the first listed model the name map knows, using the
 * spacing of its two connector vertices. It then either joins the consist already built for a
 * placed Train parent or starts a new one on a path built from the declared task, and records the
 * result so later children of that task can join it. AddSplineSegments walks a level's spline
 * objects and, for each pair of consecutive positioned waypoints, bends the segment mesh along a
 * cubic Hermite curve between them. Each bent segment becomes a placement that carries the bent
 * geometry.
 */
using System.Numerics;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

internal sealed class TrainPlacementBuilder
{
    /// <summary>
    /// Held by reference, not copied; the builder only reads from it.
    /// </summary>
    private readonly Dictionary<string, (MtpInstance Instance, LoadedPack Model, MefModel Mef)> _byName;
    /// <summary>
    /// Placements made so far, keyed by declared task. Place looks up a car's parent here, so a
    /// Train parent must be placed before its children can join its consist.
    /// </summary>
    private readonly Dictionary<GameTask, TrainPlacementState> _trainPlacements = [];

    internal TrainPlacementBuilder(Dictionary<string, (MtpInstance Instance, LoadedPack Model, MefModel Mef)> byName)
    {
        _byName = byName;
    }

    internal TrainPlacementState? Place(DeclaredTask declared, string[] placedNames)
    {
        (float couplingDistance, float pivotFraction) = TrainGeometry(placedNames);
        // A child of an already placed Train reuses that consist, so its cars line up on one
        // train. Any other task gets a fresh consist, or none when no path can be built from it.
        RailroadConsist? consist;
        if (declared.Parent is DeclaredTask parentTask
            && string.Equals(parentTask.Type.Name, "Train", StringComparison.Ordinal)
            && _trainPlacements.TryGetValue(parentTask, out TrainPlacementState? predecessor))
        {
            consist = predecessor.Consist;
        }
        else
        {
            RailroadPath? consistPath = RailroadPath.FromTrain(declared);
            consist = consistPath is null ? null : new RailroadConsist(consistPath);
        }
        if (consist is not null)
        {
            // Add returns the car's slot in the consist, and TryPlace solves its pose from the
            // railroad's initial position. A failed placement is not recorded and yields null.
            int index = consist.Add(declared, couplingDistance, pivotFraction);
            if (consist.TryPlace(consist.Railroad.InitialPosition, index, out Vector3d position, out Matrix3f orientation))
            {
                var placement = new TrainPlacementState(consist, position, orientation);
                _trainPlacements[declared] = placement;
                return placement;
            }
        }
        return null;
    }

    /// <summary>
    /// Only the first name found in the map counts and later names are ignored. When no name is
    /// found, both values are zero.
    /// </summary>
    private (float CouplingDistance, float PivotFraction) TrainGeometry(IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            if (_byName.TryGetValue(name, out (MtpInstance instance, LoadedPack pack, MefModel model) found))
            {
                return (TrainCouplingDistance(found.model), TrainCouplingPivotFraction(found.model));
            }
        }
        return default;
    }

    /// <summary>
    /// Reads magic vertices 0 and 1 as the leading and trailing connectors and compares only their
    /// X values. For example, leading X 2.5 and trailing X -1.5 give 4.0. If either vertex is
    /// missing, the distance is zero.
    /// </summary>
    internal static float TrainCouplingDistance(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.TryGetMagicVertex(0, out Vector3f leadingConnector)
            || !model.TryGetMagicVertex(1, out Vector3f trailingConnector))
        {
            return 0f;
        }
        return float.Abs(leadingConnector.X - trailingConnector.X);
    }

    internal static float TrainCouplingPivotFraction(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.TryGetMagicVertex(0, out Vector3f leadingConnector)
            || !model.TryGetMagicVertex(1, out Vector3f trailingConnector))
        {
            return 0f;
        }
        float span = float.Abs(leadingConnector.X - trailingConnector.X);
        // The leading connector's distance from the model origin as a share of the span. With
        // leading X 2.5 and trailing X -1.5, the span is 4.0 and the result is 0.625. A span not
        // above epsilon, NaN included, gives zero instead of dividing.
        return !(span > float.Epsilon) ? 0f : float.Abs(leadingConnector.X) / span;
    }

    /// <summary>
    /// A wheel model's roll radius, in the model's own coordinates as the coupling distance is:
    /// half the height its vertices span, so a wheel whose tyre runs from -0.4 to 0.4 rolls on 0.4.
    /// A model without vertices rolls on nothing.
    /// </summary>
    internal static float WheelRadius(MefModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        ReadOnlySpan<MefVertex> vertices = model.Vertices;
        if (vertices.IsEmpty)
        {
            return 0f;
        }
        // Starting from the opposite extremes lets the first vertex set both bounds.
        float low = float.MaxValue, high = float.MinValue;
        foreach (MefVertex vertex in vertices)
        {
            low = float.Min(low, vertex.Position.Z);
            high = float.Max(high, vertex.Position.Z);
        }
        return (high - low) * 0.5f;
    }

    /// <summary>
    /// Appends one placement per bent spline segment and returns how many it added. Segments
    /// without a usable model or bend are skipped silently, and each added one is logged as SPLINE.
    /// </summary>
    internal static int AddSplineSegments(
        LoadedMission mission,
        GameTask levelRoot,
        Dictionary<string, (MtpInstance Instance, LoadedPack Model, MefModel Mef)> byName,
        List<WorldPlacement> placements,
        IFentaTecLogger log)
    {
        // A waypoint's heading as the first column of its orientation. It uses entries 0, 3 and 6
        // of the automatic orientation, or M11, M21, M31 of the Orientation property's matrix.
        // Without such a vector property, the identity gives (1, 0, 0).
        static Vector3f Tangent(DeclaredTask waypoint)
        {
            if (RetailWorldObjects.IsAutomaticallyOriented(waypoint))
            {
                float[] span = RetailWorldObjects.WaypointOrientation(waypoint);
                return new Vector3f(span[0], span[3], span[6]);
            }
            waypoint.TryGetValue("Orientation", out object? value);
            Matrix3f pose = value is Vector3f vector ? WorldScene.ToOrientation(vector) : Matrix3f.Identity;
            return new Vector3f(pose.M11, pose.M21, pose.M31);
        }

        int total = 0;
        int splineIndex = 0;
        foreach (GameTask task in levelRoot.Descendants())
        {
            if (task is not DeclaredTask spline
                || !string.Equals(spline.Type.Name, "SplineObj", StringComparison.Ordinal))
            {
                continue;
            }
            // Counted before waypoints are checked, so every spline gets a 1-based number even
            // when it yields no segments. The number becomes part of each placement's name.
            splineIndex++;
            var waypoints = new List<(DeclaredTask Task, Vector3d Position)>();
            // Waypoints keep child order. One without a position is dropped, so its neighbours
            // become a pair.
            foreach (GameTask child in spline.Children)
            {
                if (child is DeclaredTask waypoint
                    && string.Equals(waypoint.Type.Name, "SplineObjWaypoint", StringComparison.Ordinal)
                    && WorldScene.TryGetPosition(waypoint, out Vector3d position))
                {
                    waypoints.Add((waypoint, position));
                }
            }
            // Segment index joins waypoint index-1 to waypoint index and takes its model from the
            // later one, so the first waypoint's Segment Model is never read.
            for (int index = 1; index < waypoints.Count; index++)
            {
                (DeclaredTask to, Vector3d toPosition) = waypoints[index];
                (DeclaredTask from, Vector3d fromPosition) = waypoints[index - 1];
                if (!to.TryGetValue("Segment Model", out object? segmentModel)
                    || segmentModel is not string name
                    || name.Length == 0
                    || !byName.TryGetValue(name, out (MtpInstance instance, LoadedPack model, MefModel mef) placed)
                    || BendSegment(placed.mef, fromPosition, toPosition, Tangent(from), Tangent(to)) is not MeshGeometry geometry)
                {
                    continue;
                }
                // The placement sits at the start waypoint with identity orientation because
                // BendSegment builds its vertices relative to that point, already in world axes.
                placements.Add(new WorldPlacement(
                    fromPosition,
                    Matrix3f.Identity,
                    placed.instance,
                    placed.model,
                    placed.mef,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "spline:{0}:{1}", splineIndex, index),
                    to)
                { BentGeometry = geometry });
                WorldSceneDiagnostics.LogDerivedPlacement(log, mission, to, name, fromPosition, Matrix3f.Identity, "SPLINE");
                total++;
            }
        }
        return total;
    }

    /// <summary>
    /// Warps the model along a cubic Hermite curve from from to to. Each vertex's X sets the curve
    /// parameter, and its Y and Z become offsets along a horizontal right vector and an up vector
    /// at that point. Returns null for a model with nothing to draw, a zero X extent, or endpoints
    /// under 0.001 apart.
    /// </summary>
    private static MeshGeometry? BendSegment(MefModel model, Vector3d from, Vector3d to, Vector3f fromTangent, Vector3f toTangent)
    {
        if (model.IsEmpty || model.DrawRecords.Count == 0)
        {
            return null;
        }
        ReadOnlySpan<MefVertex> vertices = model.Vertices;
        float meshStart = float.MaxValue;
        float meshEnd = float.MinValue;
        foreach (MefVertex vertex in vertices)
        {
            meshStart = Math.Min(meshStart, vertex.Position.X);
            meshEnd = Math.Max(meshEnd, vertex.Position.X);
        }
        // The X extent maps onto parameter 0 to 1 whatever the chord length, so the mesh stretches
        // or shrinks to fill the gap between waypoints.
        float meshLength = meshEnd - meshStart;
        if (meshLength <= 0f)
        {
            return null;
        }
        double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
        double chord = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        if (chord < 0.001d)
        {
            return null;
        }
        // End tangents are unit headings scaled by the chord length. The start point is the origin
        // and the end point is the chord vector, which is why no h00 term appears below.
        Span<double> tangentAtZero = stackalloc double[3];
        tangentAtZero[0] = fromTangent.X * chord;
        tangentAtZero[1] = fromTangent.Y * chord;
        tangentAtZero[2] = fromTangent.Z * chord;
        Span<double> tangentAtOne = stackalloc double[3];
        tangentAtOne[0] = toTangent.X * chord;
        tangentAtOne[1] = toTangent.Y * chord;
        tangentAtOne[2] = toTangent.Z * chord;
        Span<double> chordVector = stackalloc double[3];
        chordVector[0] = dx;
        chordVector[1] = dy;
        chordVector[2] = dz;

        var transformed = new Vertex3D[vertices.Length];
        for (int index = 0; index < vertices.Length; index++)
        {
            MefVertex vertex = vertices[index];
            double parameter = Math.Clamp(
                (vertex.Position.X - meshStart) / meshLength,
                0d,
                1d);
            double t2 = parameter * parameter;
            double t3 = t2 * parameter;
            // Hermite basis weights for the point, and their derivatives (the d values) for the
            // direction of travel at that point.
            double h10 = t3 - (2d * t2) + parameter;
            double h01 = (-2d * t3) + (3d * t2);
            double h11 = t3 - t2;
            double d00 = (6d * t2) - (6d * parameter);
            double d10 = (3d * t2) - (4d * parameter) + 1d;
            double d01 = (6d * parameter) - (6d * t2);
            double d11 = (3d * t2) - (2d * parameter);

            // At t = 0.5, h10 = 0.125, h01 = 0.5 and h11 = -0.125. With both tangents (10, 0, 0)
            // and chord (10, 0, 0), the tangent terms cancel and px = 5, the midpoint.
            double px = (h10 * tangentAtZero[0]) + (h01 * chordVector[0]) + (h11 * tangentAtOne[0]);
            double py = (h10 * tangentAtZero[1]) + (h01 * chordVector[1]) + (h11 * tangentAtOne[1]);
            double pz = (h10 * tangentAtZero[2]) + (h01 * chordVector[2]) + (h11 * tangentAtOne[2]);
            double tangentX = (d00 * 0d) + (d10 * tangentAtZero[0]) + (d01 * chordVector[0]) + (d11 * tangentAtOne[0]);
            double tangentY = (d10 * tangentAtZero[1]) + (d01 * chordVector[1]) + (d11 * tangentAtOne[1]);
            double tangentZ = (d10 * tangentAtZero[2]) + (d01 * chordVector[2]) + (d11 * tangentAtOne[2]);
            double tangentLength = Math.Sqrt((tangentX * tangentX) + (tangentY * tangentY) + (tangentZ * tangentZ));
            // A vanishing derivative falls back to the straight chord direction.
            if (tangentLength < 1e-9d)
            {
                tangentX = dx / chord;
                tangentY = dy / chord;
                tangentZ = dz / chord;
                tangentLength = 1d;
            }
            double forwardX = tangentX / tangentLength;
            double forwardY = tangentY / tangentLength;
            double forwardZ = tangentZ / tangentLength;
            // Right is forward turned a quarter turn about Z in the horizontal plane, so segments
            // never roll. A vertical forward has no horizontal part and uses (0, 1, 0) instead.
            double rightX = -forwardY, rightY = forwardX;
            double rightLength = Math.Sqrt((rightX * rightX) + (rightY * rightY));
            if (rightLength < 1e-9d)
            {
                rightX = 0d;
                rightY = 1d;
                rightLength = 1d;
            }
            rightX /= rightLength;
            rightY /= rightLength;
            // Up is forward cross right, which reduces to these terms because right's Z is zero.
            // It tilts with the curve's slope.
            double upX = -(forwardZ * rightY), upY = forwardZ * rightX, upZ = (forwardX * rightY) - (forwardY * rightX);

            // Model Y and Z are divided by 4096 before being used as offsets. Model X adds no
            // offset, since it only chose the parameter.
            double offsetRight = vertex.Position.Y / 4096d;
            double offsetUp = vertex.Position.Z / 4096d;
            // Normals are rotated into the forward, right, up frame. Right's Z is zero, so its
            // term drops out of the Z component.
            transformed[index] = new Vertex3D(
                new Vector3f(
                    (float)(px + (rightX * offsetRight) + (upX * offsetUp)),
                    (float)(py + (rightY * offsetRight) + (upY * offsetUp)),
                    (float)(pz + (upZ * offsetUp))),
                new Vector3f(
                    (float)((forwardX * vertex.Normal.X) + (rightX * vertex.Normal.Y) + (upX * vertex.Normal.Z)),
                    (float)((forwardY * vertex.Normal.X) + (rightY * vertex.Normal.Y) + (upY * vertex.Normal.Z)),
                    (float)((forwardZ * vertex.Normal.X) + (upZ * vertex.Normal.Z))),
                vertex.DiffuseU,
                vertex.DiffuseV,
                vertex.LightmapU,
                vertex.LightmapV);
        }

        // Draw records are flattened into one index buffer over the shared vertex array. Each
        // record maps its local indices through ToVertexIndex and becomes a subset given by its
        // start and count.
        int indexCount = 0;
        foreach (MefDrawRecord record in model.DrawRecords)
        {
            indexCount += record.Indices.Length;
        }
        var flattened = new ushort[indexCount];
        var subsets = new List<MeshSubset>(model.DrawRecords.Count);
        int writeIndex = 0;
        foreach (MefDrawRecord record in model.DrawRecords)
        {
            ReadOnlySpan<ushort> source = record.Indices.Span;
            int subsetStart = writeIndex;
            foreach (ushort index in source)
            {
                flattened[writeIndex++] = (ushort)record.ToVertexIndex(index);
            }
            subsets.Add(new MeshSubset(subsetStart, source.Length, record.MaterialSlot, record.LightmapPage, 0, SubsetBlend.Opaque));
        }
        if (MefMeshBuilder.HasNormals(transformed))
        {
            MefMeshBuilder.MirrorWinding(flattened);
        }
        return new MeshGeometry(transformed, flattened, [.. subsets]);
    }
}

/// <summary>
/// Result of Place: the consist the car joined and its solved world pose. It is also kept so child
/// cars can find the consist.
/// </summary>
internal sealed record TrainPlacementState(RailroadConsist Consist, Vector3d Position, Matrix3f Orientation);
