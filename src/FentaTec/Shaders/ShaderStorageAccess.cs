namespace FentaTec.Shaders;

/// <summary>How a storage binding is accessed.</summary>
/// <remarks>
/// <see cref="None"/>, the value a binding has when its JSON leaves the access out, is also
/// <see cref="Unknown"/>: a WGSL access not given defers to the declared one.
/// </remarks>
public enum ShaderStorageAccess
{
    None,
    Unknown = None,
    ReadOnly,
    ReadWrite,
}
