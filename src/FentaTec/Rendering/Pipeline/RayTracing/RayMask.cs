namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// The instance mask a placement is tagged with in the traced world. Rays that must not land on
/// the close-camera weapon and arms trace with a cull mask that leaves out <see cref="ViewModel"/>.
/// </summary>
[Flags]
public enum RayMask : byte
{
    /// <summary>First-person meshes.</summary>
    ViewModel = 1 << 1,

    /// <summary>Every ray sees the placement.</summary>
    All = 0xFF,
}
