using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// One squad's slice of the soldiers &mdash; the squad's body model and its agents.
/// </summary>
public sealed class SoldierModelGroup
{
    /// <summary>
    /// Agents are held in the order added; Remove drops only the first match.
    /// </summary>
    private readonly List<SoldierAgent> _agents;

    public SoldierModelGroup(SoldierBodyModel body)
    {
        _agents = new List<SoldierAgent>();
        // A null body model is rejected at construction, so Body is never null.
        Body = body ?? throw new ArgumentNullException(nameof(body));
    }

    /// <summary>The squad's own body model.</summary>
    public SoldierBodyModel Body { get; }

    /// <summary>The squad's agents, in the order they were added.</summary>
    public IReadOnlyList<SoldierAgent> Agents => _agents;

    /// <summary>Adds an agent to the squad.</summary>
    public void Add(SoldierAgent agent)
    {
        ArgumentNullException.ThrowIfNull(agent);
        _agents.Add(agent);
    }

    /// <summary>Drops an agent from the squad.</summary>
    public bool Remove(SoldierAgent agent) => _agents.Remove(agent);
}
