using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Formats.Ai;
using FentaTec.Game.World;

namespace FentaTec.Editor;

/// <summary>
/// Lays out an editor-built navigation graph and wires it into the mission. The placement is the
/// pure <see cref="NavGraphLayout"/>; this pairs its output with a serialised <c>AIGraph</c> block
/// and the one declaration that lets the mission load it, so a designer gets a working edge to
/// walk rather than a graph that has to be pieced together by hand.
/// </summary>
internal static class NavGraphBuild
{
    // Width of one slot for the graph block's position.
    private const int SlotStep = 100;

    /// <summary>
    /// Lays the request out on the ground, serialises it as an <c>AIGraph</c> block, and declares
    /// it, everything in one change. Returns null when the graph family is absent, the ground
    /// leaves too little to link, or no free ref is left.
    /// </summary>
    public static NavGraphBuilt? Build(MissionDocument document, IEditableTerrain terrain,
        NavGraphRequest request)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(terrain);

        // Without the family there is no block to hold the graph; correcting the author belongs to
        // Configuration, not to a generator quietly widening the file.
        if (!document.Declarations.ContainsKey("AIGraph"))
            return null;

        // Points where the terrain reports no height are passed on as null, so the layout can
        // leave them out.
        var layout = NavGraphLayout.Build(request, (x, y) =>
            terrain.TryGetHeight(x, y, out var z) ? (double?)z : null);
        // One node on its own gives nothing to link.
        if (layout.Nodes.Count < 2)
            return null;

        // Ref 0 is never valid; 4095 is the highest ref tried.
        var used = new HashSet<int>(document.EnumerateTasks().Select(t => t.Id));
        // FirstOrDefault with -1 as its default means a mission whose refs 1 to 4095 are all taken
        // yields -1, and no graph is built.
        int id = Enumerable.Range(1, 4095).FirstOrDefault(i => !used.Contains(i), -1);
        if (id < 0) return null;

        // Node coordinates are relative to the first node, which anchors the graph; the block
        // position is the node count rounded up to the next whole slot.
        var origin = layout.Nodes[0].Position * WorldUnits.MetreSize;
        // The block position always lands past the count, never on it: 37 nodes give 100, 100
        // nodes give 200, 250 nodes give 300.
        int position = ((layout.Nodes.Count / SlotStep) + 1) * SlotStep;

        var wire = layout.Nodes
            .Select(n => new GraphWriteNode(n.Number, n.Position * WorldUnits.MetreSize - origin, 0, 0.5f, -1, ""))
            .ToArray();
        var edges = layout.Links
            .Select(l => new GraphLink(l.From, l.To, 1))
            .ToArray();

        // No autopoints are written.
        byte[] block = GraphFileWriter.Write(position, wire, edges);

        var task = new MissionTask("AIGraph", "Navigation", id);
        // The declaration is applied before the parameters are set, because Set only writes to
        // parameters the task already has.
        document.ApplyDeclaration(task);

        Set(task, "Graph position", origin.X, origin.Y, origin.Z);
        // Node count, block position, link count, in that order.
        Set(task, "Graphdata", (double)wire.Length, position, (double)edges.Length);
        Set(task, "Node cover midoffset", 1);
        Set(task, "Node cover topoffset", 2);
        Set(task, "Max height difference between linked nodes", 3);
        Set(task, "Width of node links", 0.3);
        Set(task, "Link maximum distance to ground", request.MaximumGroundGapMetres);
        Set(task, "Precise link method step value", 0.05);

        return new NavGraphBuilt(task, block, wire.Length, edges.Length);
    }

    private static void Set(MissionTask task, string parameter, params double[] values)
    {
        var found = task.FindParameter(parameter);
        // A missing parameter, or one whose argument count differs from the values given, is left
        // as it is without any error, so a renamed parameter is skipped silently.
        if (found is not null && found.Arguments.Count == values.Length)
            found.SetNumbers(values);
    }
}
