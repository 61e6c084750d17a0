using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi2.Ai.Runtime;

// One entry of a squad's target list: the enemy, where he was last seen, and
// a timer.
public sealed class Igi2AiSquadTarget
{
    public Igi2AiSquadTarget(IAiDetectable enemy, Vector3d position)
    {
        Enemy = enemy;
        LastPosition = position;
    }

    public IAiDetectable Enemy { get; }

    public Vector3d LastPosition { get; set; }

    public int Timer { get; set; }
}
