using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>Reads a level's nav graphs and places them in world space.
/// <para>
/// Every graph sits at its tasks' rest rotation (0x45_6f98 multiplies the graph task
/// and every ancestor's), so the graph file's positions and attachment directions are
/// relative to that rotation. A rotated task such as PX-67's <c>00010-00000</c> (+90°
/// yaw) must be unrotated before the world offset is added - otherwise the graph and
/// the enemies spawned from it fall hundreds of units off the spawn marker (~349) and
/// the guards never engage the player.
/// </para>
/// </summary>
public static class NavGraphs
{
    /// <summary>The world-placed graphs of one mission, keyed by <c>graphN</c> - so
    /// each guard reads only its own graph (one shared set would let a departed guard
    /// reallocate MEMORY_ALLOCATION_FAILED off someone else's route).</summary>
    public static Dictionary<int, GraphFile> Read(string directory, LevelTask levelRoot, IFentaTecLogger logger,
        IReadOnlyList<WorldPlacement>? placements = null)
    {
        // Both arguments are checked before the directory test, so a null root or logger throws
        // even when the level has no graph folder.
        ArgumentNullException.ThrowIfNull(levelRoot);
        ArgumentNullException.ThrowIfNull(logger);
        var graphs = new Dictionary<int, GraphFile>();
        // A level with no graph directory yields an empty map rather than an error, so guards
        // there simply have no route graph.
        if (!Directory.Exists(directory))
        {
            return graphs;
        }
        // Only files named graph*.dat, matched without regard to case, are read; other files in
        // the folder are ignored.
        foreach (var file in Directory.EnumerateFiles(directory)
            .Where(static file => Path.GetFileNameWithoutExtension(file).StartsWith("graph", StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetExtension(file), ".dat", StringComparison.OrdinalIgnoreCase)))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            // The text after "graph" must parse as an integer id; a name such as graphA.dat is
            // skipped silently, while graph0012.dat becomes id 12.
            if (!int.TryParse(name.AsSpan("graph".Length), out var id))
            {
                continue;
            }
            // A graph that fails to parse is logged and left out, so one bad file does not stop
            // the level's other graphs loading.
            try
            {
                // Placement runs before the graph is stored, so the map only ever holds graphs
                // already in world space.
                var graph = GraphFile.Read(File.ReadAllBytes(file), 1000);
                Place(graph, id, levelRoot, placements);
                // Assigning by index means a later file with the same id, such as graph1 and
                // graph01, replaces the earlier one.
                graphs[id] = graph;
            }
            catch (GraphFormatException ex)
            {
                logger.Warning("Ai", $"Nav graph '{name}' did not parse: {ex.Message}");
            }
        }
        return graphs;
    }

    /// <summary>The task above a graph that names a model carrying it (a train wagon's
    /// or an escort vehicle's run), or <see langword="null"/> for a level's own. The
    /// parent of an ordinary task is a grid, never declared.
    /// <para>
    /// Escort detection is this test under the route manager: a vehicle that reads a
    /// carried graph chains along its wagon, holds a 30-unit standoff and goes to
    /// DESTROY, so escorting one — and completing the mission — is impossible. The
    /// level's own graph is no carrier, so community inference stays the pass.
    /// </para>
    /// </summary>
    public static GameTask? CarrierOf(LevelTask levelRoot, int graphId)
    {
        // A graph counts as carried only when its parent declares a non-empty Model and has no
        // Position and Orientation of its own; a parent with both is placed by Place instead.
        ArgumentNullException.ThrowIfNull(levelRoot);
        return levelRoot.Tree.FromId(graphId)?.Parent is DeclaredTask model
            && model.TryGetValue("Model", out var name) && name is string file
            && file.Length > 0
            && !TryGetPlace(model, out _, out _)
            ? model
            : null;
    }

    /// <summary>
    /// Both values must be present with the expected types; if either is missing the out values are
    /// zeroed and false is returned.
    /// </summary>
    private static bool TryGetPlace(DeclaredTask model, out Vector3d position, out Vector3f angles)
    {
        if (model.TryGetValue("Position", out var rawPosition)
            && rawPosition is Vector3d declaredPosition
            && model.TryGetValue("Orientation", out var rawOrientation)
            && rawOrientation is Vector3f declaredAngles)
        {
            position = declaredPosition;
            angles = declaredAngles;
            return true;
        }
        position = default;
        angles = default;
        return false;
    }

    private static void Place(GraphFile graph, int graphId, LevelTask levelRoot, IReadOnlyList<WorldPlacement>? placements)
    {
        // The task's own position is the base offset in every branch; the branches differ only in
        // the carrier transform applied with it.
        var offset = TaskGeometry.FindPosition(levelRoot, graphId);
        // A graph task carrying a model (a train wagon, an escort vehicle) is rotated
        // by that model's own yaw under projection 0x06; only the level's own
        // 00000-00000 graph is identity.
        if (levelRoot.Tree.FromId(graphId)?.Parent is DeclaredTask model
            && model.TryGetValue("Model", out var name) && name is string file
            && file.Length > 0
            && TryGetPlace(model, out var position, out var angles))
        {
            // The declared model's Euler angles give the rotation that undoes the graph's rest
            // orientation before the offset is added.
            graph.ApplyWorldOffset(offset, position, RetailOrientation.Euler(angles.X, angles.Y, angles.Z));
        }
        else if (levelRoot.Tree.FromId(graphId)?.Parent is DeclaredTask graphTrain && graphTrain.Type?.Name == "Train" && placements is not null && placements.FirstOrDefault(placement => ReferenceEquals(placement.Owner, graphTrain)) is WorldPlacement placement)
        {
            // The placement position is scaled by 4096 to match the graph's units, and its
            // orientation is passed row by row as a 3×3 matrix; the first placement owned by the
            // train wins.
            graph.ApplyWorldOffset(offset, placement.Position * 4096, [
                placement.Orientation.M11, placement.Orientation.M12, placement.Orientation.M13,
                placement.Orientation.M21, placement.Orientation.M22, placement.Orientation.M23,
                placement.Orientation.M31, placement.Orientation.M32, placement.Orientation.M33,
            ]);
        }
        else
        {
            // Without a declared model or a placed train the graph gets the offset alone, with no
            // rotation.
            graph.ApplyWorldOffset(offset);
        }
        // The cover mid-offset is optional; when present it is read with the invariant culture so
        // a string value parses the same under any locale.
        if (TaskGeometry.TryFindValue(levelRoot, graphId, "Node cover midoffset", out var coverMidOffset)
            && coverMidOffset is IConvertible coverConvertible)
        {
            graph.CoverMidOffsetMetres = coverConvertible.ToDouble(CultureInfo.InvariantCulture);
        }
    }
}
