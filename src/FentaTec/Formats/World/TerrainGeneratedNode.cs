namespace FentaTec.Formats.World;

/// <summary>
/// One node appended to the terrain: a command block under a fresh octree
/// record, with or without children below it.
/// </summary>
public sealed class TerrainGeneratedNode
{
    /// <summary>
    /// Its length and the shorts at offsets 4 and 6 decide whether the node counts as empty.
    /// </summary>
    public required byte[] Block { get; init; }

    /// <summary>
    /// The octant children, indexed by the slot the parent reaches them under
    /// in identity orientation.
    /// </summary>
    public TerrainGeneratedNode[] Children { get; } = new TerrainGeneratedNode[8];

    /// <summary>The nodes reachable from this one, itself included.</summary>
    public int Count
    {
        get
        {
            // Keyed by reference, so shared or cyclic links are counted once and the walk ends.
            var seen = new HashSet<TerrainGeneratedNode>(ReferenceEqualityComparer.Instance);
            var pending = new Stack<TerrainGeneratedNode>([this]);
            while (pending.TryPop(out var node))
            {
                // A node pushed by several parents is skipped after its first visit.
                if (!seen.Add(node)) continue;
                foreach (var child in node.Children)
                    if (child is not null) pending.Push(child);
            }
            return seen.Count;
        }
    }
}
