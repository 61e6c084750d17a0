/*
 * Texture coordinate wrapping modes; Repeat is the 0 default.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiAddressMode
{
    Repeat,
    MirrorRepeat,
    ClampToEdge
}
