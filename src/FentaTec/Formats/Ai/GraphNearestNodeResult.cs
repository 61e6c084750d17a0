namespace FentaTec.Formats.Ai;

/// <summary>
/// How a nearest-node query found its node.
/// </summary>
public enum GraphNearestNodeResult
{
    /// <summary>No node was found.</summary>
    None = 0,

    /// <summary>The nearest node was found, but the point lies outside its radius.</summary>
    Outside = 1,

    /// <summary>The point lies inside the nearest node's radius.</summary>
    Inside = 2
}
