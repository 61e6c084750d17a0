using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>The part of a ladder's state the climbing reads.</summary>
public interface IIgi2Ladder : IIgi2Activatable, IAttachParent
{
    /// <summary>The number of steps.</summary>
    int Steps { get; }

    /// <summary>The frame the step vertices are read at.</summary>
    IReadOnlyList<float> Frame { get; }

    /// <summary>The vertex of a step.</summary>
    /// <param name="index">The step, counted from zero.</param>
    Vector3d MagicVertex(int index);

    /// <summary>Ladders keep the player's footing.</summary>
    bool KeepsFooting => true;
}
