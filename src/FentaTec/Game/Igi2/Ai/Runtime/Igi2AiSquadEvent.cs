/*
 * Holds one squad event: its kind and priority as ints, a free reference, position, direction, an
 * extra integer and the humans listed as receivers.
 */
using System.Collections.Generic;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

public sealed class Igi2AiSquadEvent
{
    public int Kind { get; set; }
    public int Priority { get; set; }
    public object Reference { get; set; }
    public Vector3d Position { get; set; }
    public Vector3f Direction { get; set; }
    public int SpecificInt { get; set; }

    public List<Igi2HumanAi> Receivers { get; } = [];
}
