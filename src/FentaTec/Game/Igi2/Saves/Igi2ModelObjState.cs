using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Saves;

/// <summary>
/// The fields every model-backed dynamic object saves and loads in turn:
/// <c>GeometryPosition</c>, <c>GeometryOrientation</c>, <c>ParentRelativeOrientation</c>, the
/// model offset, and the is-in-world flag.
/// </summary>
/// <remarks>
/// The save path writes an identity parent-relative orientation and a zero model offset, and the
/// load path reads both past.
/// </remarks>
public static class Igi2ModelObjState
{
    // The parent-relative orientation every save writes.
    private static readonly float[] Identity = [1, 0, 0, 0, 1, 0, 0, 0, 1];

    /// <param name="writer">The dynamic object's record.</param>
    /// <param name="position">The geometry position.</param>
    /// <param name="orientation">The geometry orientation.</param>
    /// <param name="isInWorld">The in-world flag.</param>
    public static void Write(StateWriter writer, Vector3d position, IReadOnlyList<float> orientation, bool isInWorld = true)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Real64x3(position);
        writer.Real9(orientation);
        // The identity orientation and zero offset fill their fixed slots so the record keeps the
        // layout the load path expects.
        writer.Real9(Identity);
        writer.Real3(default(Vector3f));
        writer.Int(isInWorld ? 1 : 0);
    }

    /// <summary>Reads the record back a save wrote.</summary>
    public static (Vector3d Position, float[] Orientation, bool IsInWorld) Read(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Vector3d position = reader.Real64x3();
        float[] orientation = reader.Real9();
        // The parent-relative orientation and model offset are read only to advance past them and
        // are discarded.
        reader.Real9();
        reader.Real3();
        // Any nonzero word reads back as in world, not only the 1 the writer emits.
        return (position, orientation, reader.Int() != 0);
    }
}
