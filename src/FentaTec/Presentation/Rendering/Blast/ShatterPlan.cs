using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Game.World.Fracture;

namespace FentaTec.Presentation.Rendering.Blast
{
    /// <summary>
    /// What one burst computed, immutable once made: <see cref="Holed"/> is the prop with its hole
    /// cut, and <see cref="Pieces"/> are the fragments that were broken off it.
    /// </summary>
    public sealed record ShatterPlan(
        ShatterSource Source,
        MeshGeometry Holed,
        IReadOnlyList<FractureChunk> Pieces,
        bool Collapse = false,
        Vector3f Low = default, Vector3f High = default,
        Vector3f HoleCentre = default, float HoleRadius = 0f,
        bool Carried = false);
}
