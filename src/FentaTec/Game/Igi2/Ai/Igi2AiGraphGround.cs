using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// A world collider owned by the AI graph. It has no geometry of its own,
/// so traces never hit it.
/// </summary>
internal sealed class Igi2AiGraphGround : IWorldCollider
{
    private readonly Igi2AiGraph _graph;

    public Igi2AiGraphGround(Igi2AiGraph graph) => _graph = graph;

    public object Owner => _graph;

    /// <summary>
    /// Left empty on purpose: the graph owns no geometry, so no trace line is ever marked.
    /// </summary>
    public void NextZ(WorldLineTrace trace) { }
}
