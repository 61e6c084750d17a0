using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Missions;
using FentaTec.Formats.Ai;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>Draws a task's AI graph over the viewport.</summary>
/// <remarks>
///   Projection is the cheap <see cref="ViewportProjector.TryProject"/> path and ignores
///   occlusion; node positions come from <see cref="MissionGraphs.ToWorldMetres"/>.
/// </remarks>
internal sealed class GraphOverlay
{
    /// <summary>Nodes farther than this from the eye, in metres, are not drawn, nor are
    /// their links.</summary>
    private const double DrawDistanceMetres = 400.0;

    /// <summary>The node drawn larger, in the text colour and with a label, or null.</summary>
    public int? PickedNode { get; private set; }

    /// <summary>Clears the picked node.</summary>
    public void Unpick() => PickedNode = null;

    /// <summary>The picked node's world position, or null when nothing is picked or the
    /// node is no longer in the graph.</summary>
    public Vector3d? PickedPosition(MissionTask task, GraphDocument graph)
    {
        if (PickedNode is not { } id)
            return null;
        foreach (var node in graph.Nodes)
        {
            // A node with a negative PositionRecord has not been placed, so it counts as gone.
            if (node.Id == id && node.PositionRecord >= 0)
                return MissionGraphs.ToWorldMetres(task, node.Position);
        }
        PickedNode = null; // the picked node is gone — deleted, or the graph was swapped
        return null;
    }

    /// <summary>Picks the node <paramref name="id"/>.</summary>
    public void Pick(int id) => PickedNode = id;

    /// <summary>Picks the node whose dot lies within <paramref name="radius"/> pixels of
    /// <paramref name="point"/>; false, and the pick unchanged, when there is none.</summary>
    public bool Pick(ViewportProjector projector, MissionTask task, GraphDocument graph, UiVec2 point, float radius)
    {
        if (NodeAt(projector, task, graph, point, radius) is not { } id)
            return false;
        PickedNode = id;
        return true;
    }

    /// <summary>The node whose dot lies within <paramref name="radius"/> pixels of
    /// <paramref name="point"/>, or null — Ctrl+click's hit test.</summary>
    public static int? NodeAt(ViewportProjector projector, MissionTask task,
        GraphDocument graph, UiVec2 point, float radius)
    {
        int? best = null;
        var bestDistance = radius;
        foreach (var node in graph.Nodes)
        {
            // Unplaced nodes and nodes that can't be projected can't be clicked. Unlike Draw, this
            // ignores the distance limit.
            if (node.PositionRecord < 0
                || !projector.TryProject(
                    MissionGraphs.ToWorldMetres(task, node.Position), out var at))
                continue;

            var distance = UiVec2.Distance(at, point);
            // The strict < makes radius itself out of reach and lets the first node win ties.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = node.Id;
            }
        }
        return best;
    }

    /// <summary>The overlay of <paramref name="task"/>'s <paramref name="graph"/>.</summary>
    public void Draw(
        UiPainter painter, EditorTheme theme, ViewportProjector projector,
        MissionTask task, GraphDocument graph)
    {
        // The dictionary is keyed by id, so if two nodes share an id, the later one's entry
        // replaces the earlier.
        var projected = new Dictionary<int, (UiVec2 At, bool Ok)>(graph.Nodes.Count);
        foreach (var node in graph.Nodes)
        {
            if (node.PositionRecord < 0)
                continue; // created but not yet placed — nothing to see

            var world = MissionGraphs.ToWorldMetres(task, node.Position);
            var near = Vector3d.Distance(world, projector.Eye) < DrawDistanceMetres;
            // A node is drawable only when it both projects and is nearer than 400 m. Links use
            // the same flag.
            var ok = projector.TryProject(world, out var at) && near;
            projected[node.Id] = (at, ok);
        }

        var linkColour = theme.Accent.WithAlpha(150);
        foreach (var (a, b) in graph.Links)
        {
            // A link whose end is missing, unplaced or not drawable is skipped, so no line leads
            // off to nowhere.
            if (projected.TryGetValue(a, out var pa) && projected.TryGetValue(b, out var pb)
                && pa.Ok && pb.Ok)
                painter.StrokeLine(pa.At, pb.At, theme.Hairline, linkColour);
        }

        foreach (var (id, (at, ok)) in projected)
        {
            if (!ok)
                continue;
            // With no picked node the comparison is always false.
            var picked = id == PickedNode;
            painter.FillDot(at, theme.Px(picked ? 6 : 3.5f),
                picked ? theme.Text : theme.Accent, UiBlend.AlphaBlend);
            if (picked)
                painter.DrawText(theme.SmallFont,
                    $"node {id}  •  {graph.Links.Count(l => l.Item1 == id || l.Item2 == id)} link(s)  •  Ctrl+click a node to link or unlink",
                    new UiVec2(at.X + theme.Px(9), at.Y - theme.Px(7)), theme.SmallTextSize,
                    theme.Text, UiBlend.AlphaBlend);
        }
    }
}
