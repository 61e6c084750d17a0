namespace FentaTec.Rendering.Rhi;

/// <summary>
/// An array of textures bound under one binding number.
/// </summary>
public interface IRhiTextureArray : IRhiResource
{
}
