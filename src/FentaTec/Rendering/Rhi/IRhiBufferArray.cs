namespace FentaTec.Rendering.Rhi;

/// <summary>
/// An array of buffers bound under one binding number.
/// </summary>
public interface IRhiBufferArray : IRhiResource
{
}
