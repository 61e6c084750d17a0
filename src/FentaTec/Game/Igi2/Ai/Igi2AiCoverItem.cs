namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Данные укрытия одной ноды AI-графа.
/// </summary>
public sealed class Igi2AiCoverItem
{
    /// <summary>
    /// Id of the graph node that this cover data belongs to.
    /// </summary>
    public required int NodeId { get; init; }

    /// <summary>Коды укрытия вокруг ноды.</summary>
    public required int[] CoverCircle { get; init; }

    /// <summary>
    /// Флаги укрытия ноды.
    /// </summary>
    public int Flags { get; set; }
}
