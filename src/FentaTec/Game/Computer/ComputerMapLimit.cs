using System;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Computer;

/// <summary>
///   <para>The play area a computer screen looks at, as a square around a position.</para>
///   <para>A screen maps to everything it shows through it, so a pointer held past its edge must not carry it further. A square aligned with the world matches what the machine cuts to in the case, sweeping the edge never turning away.</para>
/// </summary>
/// <seealso cref="ComputerMapNoise{TFpu}"/>
public readonly partial record struct ComputerMapLimit(Vector3d Position, float Size)
{
    /// <summary>
    ///   <para>Holds a map position within the square.</para>
    /// </summary>
    /// <typeparam name="TFpu">Precision the shared core math runs at, see <see cref="IX87{TSelf}" />.</typeparam>
    /// <returns>The same position with each axis held inside the half side either way.</returns>
    /// <remarks>The position keeps the height it lay at.</remarks>
    public Vector3d Clamp<TFpu>(Vector3d at) where TFpu : struct, IX87<TFpu>
    {
        // Each axis is held on its own, so a pointer past a corner lands on that corner. This
        // makes the square's half side the limit on each axis rather than a distance from the
        // centre.
        double side = HalfSide<TFpu>();
        // Clamping the offset rather than the raw coordinate keeps the square centred on Position:
        // with Position.X 100 and half side 50, an X of 170 gives an offset of 70, held to 50, and
        // returns 150.
        double dx = Math.Clamp(at.X - Position.X, -side, side);
        double dy = Math.Clamp(at.Y - Position.Y, -side, side);
        // Z is passed through untouched, so the square only bounds the ground plane.
        return new Vector3d(dx + Position.X, dy + Position.Y, at.Z);
    }

    /// <summary>
    ///   <para>Whether a map position lies within the square.</para>
    /// </summary>
    /// <typeparam name="TFpu">Precision the shared core math runs at, see <see cref="IX87{TSelf}" />.</typeparam>
    public bool Contains<TFpu>(Vector3d at) where TFpu : struct, IX87<TFpu>
    {
        double side = HalfSide<TFpu>();
        double dx = at.X - Position.X;
        double dy = at.Y - Position.Y;
        // The edges count as inside, matching Clamp, so a clamped position always tests as
        // contained.
        return dx >= -side && dx <= side && dy >= -side && dy <= side;
    }

    /// <summary>
    ///   <para>Half the square's side, in game units: the quadrant size is given in metres, one quadrant
    ///   being the square's quarter from the centre to a corner, so its side is the half side.</para>
    /// </summary>
    /// <typeparam name="TFpu">Precision the shared core math runs at, see <see cref="IX87{TSelf}" />.</typeparam>
    private double HalfSide<TFpu>() where TFpu : struct, IX87<TFpu>
        => ((TFpu)Size * (TFpu)4096f).Value;
}
