namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Узел дерева поиска пути по AI-графу.
/// </summary>
public sealed class Igi2AiSearchNode
{
    /// <summary>
    /// -1 means no graph node has been assigned yet.
    /// </summary>
    public int NodeId { get; set; } = -1;

    /// <summary>Предыдущий узел на пути поиска.</summary>
    public Igi2AiSearchNode? Parent { get; set; }

    public float CostToNode { get; set; }

    public float EstimatedCostToDest { get; set; }

    public float EstimatedTotalCost { get; set; }
}

/// <summary>
/// Счётчик узлов поиска с пределом <see cref="Capacity"/>: <see cref="Claim"/>
/// выдаёт новый узел, пока предел не достигнут.
/// </summary>
public sealed class Igi2AiSearchPool
{
    public const int Capacity = 10_000;
    public int Taken { get; private set; }

    /// <summary>
    /// Returns null once 10,000 nodes are outstanding, so callers must handle a failed claim.
    /// </summary>
    public Igi2AiSearchNode? Claim()
    {
        // Only the count is tracked; nodes are never reused, and each successful claim allocates a
        // new object.
        if (Taken >= Capacity)
            return null;
        Taken++;
        return new Igi2AiSearchNode();
    }

    /// <summary>Возвращает узел, взятый через <see cref="Claim"/>, освобождая место в пуле.</summary>
    public void Release() => Taken--;
}
