using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// A whole-number world position as it travels on the wire.
/// </summary>
public readonly record struct Int3(int X, int Y, int Z)
{
    /// <summary>
    /// Each cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2. A value outside the
    /// int range has no defined result in an unchecked context.
    /// </summary>
    public static Int3 From(Vector3d position)
        => new((int)position.X, (int)position.Y, (int)position.Z);

    public Vector3d ToVector()
        => new(X, Y, Z);
}
