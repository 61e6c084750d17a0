namespace FentaTec.Rendering;

/// <summary>
/// A handle for resident geometry.
/// </summary>
/// <remarks>
/// The renderer never names GL objects. The host creates the vertex/index buffers and the
/// vertex-array binding from the vertex streams, then passes this id; the renderer only
/// looks mesh ids up and draws. Being its own type, a mesh id cannot be passed where a
/// texture name is expected.
/// </remarks>
public readonly record struct MeshHandle(uint Id)
{
    /// <summary>"No mesh." There is never a valid mesh at id 0.</summary>
    public static MeshHandle None => default;

    /// <summary>
    /// Id 0 is kept as "no mesh", so a default-constructed handle is invalid.
    /// </summary>
    public bool IsValid => Id != 0;

    /// <summary>
    /// A handle prints as "mesh 7" for id 7, and as "no mesh" for id 0.
    /// </summary>
    public override string ToString() => IsValid ? $"mesh {Id}" : "no mesh";
}
