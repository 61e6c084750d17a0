using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>The ray query over one collision entry. When <see cref="RetailArithmetic"/> is set, the
/// caller's end point is handed on so the tested solid path can work at float width.</summary>
internal struct ObjectCollisionRayTest : IObjectCollisionEntryTest
{
    /// <summary>The object-collision index being traversed.</summary>
    private readonly ObjectCollisionIndex index;

    /// <summary>The nearest admitted ray hit.</summary>
    public WorldRayHit Hit;

    /// <summary>Whether the caller's end point is carried for the float-width solid path; when false,
    /// no end point is passed on.</summary>
    public bool RetailArithmetic;

    /// <summary>Caller endpoint used only when <see cref="RetailArithmetic"/> is set.</summary>
    public Vector3d End;

    public ObjectCollisionRayTest(ObjectCollisionIndex index)
    {
        this.index = index;
    }

    public bool Test(ObjectCollisionEntry entry, in Vector3d origin, in Vector3d direction, ref double nearest)
    {
        // The end point is passed only in retail mode; otherwise null tells the index to work from
        // origin and direction alone.
        Vector3d? end = RetailArithmetic ? End : null;
        // Hit is updated through ref, so the struct keeps the nearest hit across entries as
        // nearest shrinks.
        return index.TestEntry(entry, origin, direction, ref nearest, ref Hit, end);
    }
}
