using FentaTec.UI.Layout;

namespace FentaTec.UI.Editor.Docking;

/// <summary>A node of a window's dock tree: a group of panels or a split of two
/// nodes.</summary>
public abstract class DockNode
{
    /// <summary>
    /// The constructor is private protected, so only this assembly can derive from DockNode,
    /// keeping node kinds limited to groups and splits.
    /// </summary>
    private protected DockNode()
    {
    }

    /// <summary>The split containing this node, or null at a window's top node.</summary>
    public DockSplit? Parent { get; internal set; }

    /// <summary>The node's screen rectangle, recorded by the layout.</summary>
    public UiRect Bounds { get; internal set; }
}
