/*
 * Carries data from an outgoing squad action's DeInit to the next action's Init: action kinds as
 * ints, stack-popping and loading flags, and event position, direction, receiver and target.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Humans;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadChange
{
    public int NextAction { get; set; }
    public int PreviousAction { get; set; }
    public bool PopMembers { get; set; }
    public bool Deserializing { get; set; }
    public Vector3d Position { get; set; }
    public Vector3f Direction { get; set; }
    public Igi2HumanAi Receiver { get; set; }
    public IAiDetectable Target { get; set; }
    public int PatrolPathId { get; set; }
}
