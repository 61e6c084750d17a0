namespace FentaTec.Game.World;

/// <summary>
/// The request is passed by readonly reference, so the callee cannot change the caller's copy.
/// </summary>
public delegate bool WorldTraceCast(in WorldTraceRequest request, out WorldTraceHit hit);

/// <summary>The coarse class of a traced hit.</summary>
public enum WorldTraceHitKind
{
    None,
    Terrain,
    StaticObject,
    DynamicObject,
    Human
}

/// <summary>Broad-phase classes consulted by a world trace.</summary>
[Flags]
public enum WorldTraceMask
{
    None = 0,
    Terrain = 1 << 0,
    StaticObjects = 1 << 1,
    DynamicObjects = 1 << 2,
    Humans = 1 << 3,
    World = Terrain | StaticObjects | DynamicObjects,
    All = World | Humans
}
