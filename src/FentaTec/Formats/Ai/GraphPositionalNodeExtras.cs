namespace FentaTec.Formats.Ai;

/// <summary>
/// The trailing extra block that FOX2 appends to a positional graph node record.
/// </summary>
/// <param name="NodeId">The node's recorded id, equal to the record's node number.</param>
/// <param name="ExtraValue">
/// FOX2-only stream value, or <see langword="null"/> when the block does not carry it.
/// </param>
/// <param name="FirstList">The block's first list of node-id pairs.</param>
/// <param name="SecondList">A sibling list of <paramref name="FirstList"/> from the same block.</param>
/// <remarks>
/// <c>TgePointNodeDescr::ExtractExtras</c> at <c>0x438330</c> reads this block from the data
/// extras. Neither list carries blobs or nested graph objects.
/// </remarks>
public readonly record struct GraphPositionalNodeExtras(
    int NodeId,
    float? ExtraValue,
    IReadOnlyList<(int SelfId, int RelatedId)> FirstList,
    IReadOnlyList<(int SelfId, int RelatedId)> SecondList);
