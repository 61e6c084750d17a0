namespace FentaTec.Formats.Ai;

/// <summary>One line of the AI graph: two node ids and the link-type number between them.</summary>
/// <remarks>
/// The type is read off the file and carried as a number.
/// </remarks>
public readonly record struct GraphLink(int NodeA, int NodeB, int LinkType)
{
    /// <summary>The end of the link that isn't <paramref name="from"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="from"/> is neither end.</exception>
    public int Other(int from) => from == NodeA ? NodeB : from == NodeB ? NodeA : throw new ArgumentOutOfRangeException(nameof(from), from, "Not an endpoint of this link.");
}
