namespace FentaTec.Rendering.Pipeline.Draw2D;

/// <summary>
/// Where a pass looks up the view and sampler a texture handle binds, at the moment it draws.
/// </summary>
public interface ITextureBindingSource
{
    /// <summary>
    /// The binding for <paramref name="handle"/>. An unknown handle resolves to a fallback rather
    /// than failing.
    /// </summary>
    RhiTextureBinding Resolve(TextureHandle handle);
}
