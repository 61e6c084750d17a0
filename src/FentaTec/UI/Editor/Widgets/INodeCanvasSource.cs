/*
 * Read-only lists of the nodes, wires and frames a node canvas draws, plus the three tree drop
 * placements.
 */
using System.Collections.Generic;

namespace FentaTec.UI.Editor.Widgets;

/// <summary>The model <see cref="NodeCanvas"/> draws.</summary>
public interface INodeCanvasSource
{
    IReadOnlyList<CanvasNode> Nodes { get; }
    IReadOnlyList<CanvasWire> Wires { get; }
    IReadOnlyList<CanvasFrame> Frames { get; }
}

public enum TreeDropPosition
{
    Before,
    Inside,
    After,
}
