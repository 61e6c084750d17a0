/*
 * Carries one order to a member's ReceiveSquadOrder: a kind plus whichever fields the sender
 * fills, such as Delay, Position, Timer, SectorResolution, Direction or Node. Unset fields keep
 * their defaults, and Targets starts as an empty list rather than null.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadOrder
{
    public Igi2AiSquadOrderKind Kind { get; set; }

    public int Delay { get; set; }

    public Vector3d Position { get; set; }

    public Vector3f Direction { get; set; }

    public int Node { get; set; }

    public bool IsRun { get; set; }

    public int Timer { get; set; }

    public int SectorResolution { get; set; }

    public IReadOnlyList<Igi2AiSquadTarget> Targets { get; set; } = Array.Empty<Igi2AiSquadTarget>();

    public Igi2HumanAi? Leader { get; set; }

    public Vector3f RelativePosition { get; set; }

    public Vector3f RelativeDirection { get; set; }

    public bool IsCrouch { get; set; }
}
