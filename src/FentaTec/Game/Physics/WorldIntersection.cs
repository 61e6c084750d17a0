using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// The result a ray or line-of-sight trace leaves behind.
/// </summary>
public sealed class WorldIntersection {
    /// <summary>
    /// Null when the trace hit no object; Clear resets it to null.
    /// </summary>
    public IWorldCollider? HitObject { get; set; }
    public Vector3d Position { get; set; }
    public Vector3f LocalPosition { get; set; }
    public Vector3f LocalNormal { get; set; }

    /// <summary>
    /// The face's own normal.
    /// </summary>
    public Vector3f Normal { get; set; }
    public int Sector { get; set; }
    public int Face { get; set; }
    public int Portal { get; set; }
    /// <summary>
    /// The material entered at the hit, null when none applies; Clear resets it to null rather than
    /// to material zero.
    /// </summary>
    public int? EnterMaterial { get; set; }
    /// <summary>
    /// The material left at the hit, null when none applies, kept apart from the entered one.
    /// </summary>
    public int? LeaveMaterial { get; set; }
    public bool IsDoubleFace { get; set; }
    /// <summary>
    /// A zero Distance is only meaningful while this is set, since Clear zeroes both.
    /// </summary>
    public bool IsHit { get; set; }
    public double Distance { get; set; }

    /// <summary>
    /// The texture coordinate at the hit point, carried alongside the hit position.
    /// </summary>
    public (float U, float V) HitUV { get; set; }

    /// <summary>
    /// The light value sampled for the hit face; zero for traces that sample no light map.
    /// </summary>
    public float Light { get; set; }

    /// <summary>
    /// Copies every field <paramref name="other"/> carries onto this instance, replacing its state outright.
    /// </summary>
    public void CopyFrom(WorldIntersection other) {
        // A null source throws before any field changes, so this instance is never left half
        // copied.
        ArgumentNullException.ThrowIfNull(other);
        // The hit object is a reference and is shared with the source rather than duplicated.
        HitObject = other.HitObject;
        Position = other.Position;
        LocalPosition = other.LocalPosition;
        LocalNormal = other.LocalNormal;
        Normal = other.Normal;
        Sector = other.Sector;
        Face = other.Face;
        Portal = other.Portal;
        EnterMaterial = other.EnterMaterial;
        LeaveMaterial = other.LeaveMaterial;
        IsDoubleFace = other.IsDoubleFace;
        IsHit = other.IsHit;
        Distance = other.Distance;
        // Any field added to this class must be added both here and in Clear, or reused instances
        // carry stale values.
        HitUV = other.HitUV;
        Light = other.Light;
    }

    /// <summary>
    /// Clears every field back to the state a freshly-allocated instance holds, so a caller that
    /// traces several times reusing one instance does not inherit the previous result.
    /// </summary>
    public void Clear() {
        // Null, zero and false match a newly constructed instance, so a cleared trace reads as a
        // miss.
        HitObject = null;
        Position = new Vector3d();
        LocalPosition = new Vector3f();
        LocalNormal = new Vector3f();
        Normal = new Vector3f();
        Sector = 0;
        Face = 0;
        Portal = 0;
        EnterMaterial = null;
        LeaveMaterial = null;
        IsDoubleFace = false;
        IsHit = false;
        Distance = 0.0;
        HitUV = default;
        Light = 0.0f;
    }
}
