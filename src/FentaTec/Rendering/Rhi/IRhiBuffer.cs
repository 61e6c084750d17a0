namespace FentaTec.Rendering.Rhi;

/// <summary>
/// A GPU buffer resource.
/// </summary>
public interface IRhiBuffer : IRhiResource
{
    /// <summary>Size of the buffer in bytes.</summary>
    ulong SizeInBytes { get; }

    /// <summary>The set of operations this buffer was created with.</summary>
    RhiBufferUsage Usage { get; }

    /// <summary>
    /// A stable handle a shader can use to point back at this buffer.
    /// Returns 0 when the backend has no such notion.
    /// </summary>
    ulong ShaderHandle => 0;
}
