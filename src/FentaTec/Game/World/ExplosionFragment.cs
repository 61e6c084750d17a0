using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>One piece thrown by a destroyed unit, with its place in the arc and its limit.</summary>
/// <remarks>Port of <c>CExplosionFragment</c>.</remarks>
public sealed class ExplosionFragment
{
    public Vector3d Position { get; set; }

    public Vector3d PreviousPosition { get; set; }

    public Vector3f Velocity { get; set; }

    /// <summary>
    /// Row-major 3x3 rotation, starting as identity; each fragment needs its own array because Run
    /// writes into it in place.
    /// </summary>
    public float[] Orientation { get; init; } = [1, 0, 0, 0, 1, 0, 0, 0, 1];

    public float Scale { get; init; }

    /// <summary>
    /// Overwritten by ExplosionFragments.Add with the group's lifetime.
    /// </summary>
    public int Lifetime { get; set; }
}
