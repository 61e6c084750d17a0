using System;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// Renderer-independent segment hit used by the original IGI 2 collision traversal.
/// </summary>
public readonly record struct WorldRayHit(
    Vector3d Position,
    Vector3f Normal,
    double Distance,
    int Material = 0,
    bool IsExit = false,
    bool OnTerrain = false);

/// <summary>One ray intersection plus task/resource identity and precise hit fraction.</summary>
public readonly record struct WorldTraceHit(
    Vector3d Position,
    Vector3f Normal,
    double Distance,
    double Fraction,
    int Material,
    WorldTraceHitKind Kind,
    GameTask? Owner = null,
    string Label = "",
    WorldPlacement? Placement = null,
    bool IsExit = false)
{
    /// <summary>
    /// Drops Fraction, Kind, Owner, Label and Placement, and leaves OnTerrain false.
    /// </summary>
    public WorldRayHit RayHit => new(Position, Normal, Distance, Material, IsExit);

    public static WorldTraceHit FromRayHit(
        in WorldTraceRequest request,
        in WorldRayHit hit,
        WorldTraceHitKind kind,
        GameTask? owner = null,
        string label = "",
        WorldPlacement? placement = null)
    {
        // Length is recomputed from the request, so the fraction only means something when
        // hit.Distance is measured along that same segment.
        var length = request.Length;
        // A zero-length segment gives fraction 0; otherwise it is clamped into [0, 1], so a hit at
        // distance 15 on a segment of length 10 records 1.
        var fraction = length > 0.0 ? Math.Clamp(hit.Distance / length, 0.0, 1.0) : 0.0;
        return new WorldTraceHit(hit.Position, hit.Normal, hit.Distance, fraction, hit.Material,
            kind, owner, label, placement, hit.IsExit);
    }
}

/// <summary>
/// Arguments shared by the original terrain, mesh and item traces.
/// <see cref="RetailArithmetic"/> selects IGI 2's 32-bit object transform
/// operations.
/// </summary>
public readonly record struct WorldTraceRequest(
    Vector3d Origin,
    Vector3d End,
    WorldTraceMask Mask = WorldTraceMask.World,
    GameTask? IgnoredOwner = null,
    GameTask? IgnoredSubject = null,
    bool IncludeInactiveOwners = false,
    bool TracePortals = false,
    WorldPlacement? IgnoredPlacement = null,
    bool RetailArithmetic = false)
{
    /// <summary>
    /// Euclidean length from Origin to End; for a segment from (0,0,0) to (3,4,0) it is 5.
    /// </summary>
    public double Length
    {
        get
        {
            var dx = End.X - Origin.X;
            var dy = End.Y - Origin.Y;
            var dz = End.Z - Origin.Z;
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }
    }
}
